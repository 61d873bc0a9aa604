/*
 * Runs a BluetoothCaptureDevice through a whole photo push from the console. It hooks a printing
 * handler onto every event, initializes the device, points its server at an image folder and
 * starts it. Then it plays the Bluetooth stack's part for each given file: it writes the file into
 * the monitor's folder and reports a request, its progress and its completion. Last it checks for
 * media and images, stops the server and resets the device. After each of the last two steps it
 * prints how many files are left, so their effect on the folders shows.
 */
using System;
using System.IO;
using Velneto.RetailPlatform.BluetoothCapture;
using Velneto.RetailPlatform.Config;

namespace Velneto.RetailPlatform.Examples
{
    /// <summary>
    /// bluetooth [--name NAME] [--image-folder DIR] FILE...: does the device manager's part and the
    /// Bluetooth stack's for photos pushed from a phone, and prints every event the device raises
    /// and what each call returns.
    /// </summary>
    public static class BluetoothExample
    {
        public static int Run(Options options, string[] files)
        {
            BluetoothCaptureDevice device = new BluetoothCaptureDevice();
            // Each handler only prints the event's arguments, so the output lists the events in
            // the order the device raised them.
            device.InitData += (name, data) => Console.WriteLine("event InitData: {0}: {1}", name, data);
            device.MediaFound += (name, found) => Console.WriteLine("event MediaFound: {0}: {1}", name, string.Join(", ", found));
            device.WirelessObjectReceiveRequest += (type, name) => Console.WriteLine("event WirelessObjectReceiveRequest: {0} {1}", type, name);
            device.WirelessObjectReceiveProgressUpdate += (type, name, done, length) => Console.WriteLine("event WirelessObjectReceiveProgressUpdate: {0} {1} {2}/{3}", type, name, done, length);
            device.WirelessObjectReceiveComplete += (type, name) => Console.WriteLine("event WirelessObjectReceiveComplete: {0} {1}", type, name);
            device.WirelessObjectError += (type, error, name) => Console.WriteLine("event WirelessObjectError: {0} {1} {2}", type, error, name);
            // Only the count of an inquiry is printed; the device list and status are ignored.
            device.GeneralInquiryComplete += (count, devices, status) => Console.WriteLine("event GeneralInquiryComplete: {0}", count);
            device.NameDiscoveryCompleteString += (name, handle, status) => Console.WriteLine("event NameDiscoveryCompleteString: {0}", name);
            device.InquiryCancelled += status => Console.WriteLine("event InquiryCancelled: {0}", status);

            // C# evaluates arguments left to right, so InitDevice runs before ErrorCode and
            // GetMediaType are read.
            Console.WriteLine("InitDevice = {0}, ErrorCode = {1}, MediaType = {2}", device.InitDevice(), device.ErrorCode, device.GetMediaType());

            // The device manager's hot folder: the device's drive and folder from its settings.
            string imageFolder = options.Get("image-folder",
                Cfg.GetString(device.PrivateConfigurationKey, "Drive") + ":\\" + Cfg.GetString(device.PrivateConfigurationKey, "FileFolderNames"));
            // CreateDirectory does nothing when the folder exists, so this works whether the
            // folder came from --image-folder or from the settings.
            Directory.CreateDirectory(imageFolder);
            // Without --name the kiosk is announced as "Photo Kiosk".
            device.SetKioskBluetoothName(options.Get("name", "Photo Kiosk"));
            device.SetKioskBluetoothImageFolder(imageFolder);
            device.StartServer();
            Console.WriteLine("StartServer: monitor '{0}' receives into {1}", device.WirelessMonitorName, device.WirelessMonitorFolder);

            // The Bluetooth stack's part: each pushed file is written into the monitor's folder.
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                byte[] data = File.ReadAllBytes(file);
                // The file is already complete in the monitor's folder before the receive request
                // is reported.
                File.WriteAllBytes(device.WirelessMonitorFolder + "\\" + name, data);
                device.ObjectReceiveRequest(name);
                // The whole file was read at once, so progress is reported only at its end: a
                // 2048-byte photo gives 2048/2048.
                device.ObjectTransferProgressUpdate(name, data.Length, data.Length);
                device.ObjectTransferComplete(name);
            }

            Console.WriteLine("CheckForWirelessInputMedia = {0}", device.CheckForWirelessInputMedia());
            device.CheckForImages();
            device.StopServer();
            // This count is taken after StopServer and before ResetDevice, so the two steps can be
            // told apart.
            Console.WriteLine("StopServer: {0} files left in {1}", Directory.GetFiles(device.WirelessMonitorFolder).Length, device.WirelessMonitorFolder);
            device.ResetDevice();
            Console.WriteLine("ResetDevice: {0} files left in {1}", Directory.GetFiles(imageFolder).Length, imageFolder);
            // Returns 0 whatever the calls returned; their results appear only in the output.
            return 0;
        }
    }
}
