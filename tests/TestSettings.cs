using System;
using System.IO;
using Microsoft.Win32;

namespace Velneto.RetailPlatform.Tests
{
    /// <summary>
    /// Gives the test run its own settings folder (Mono's registry), its own working folder and
    /// the stand-ins' environment. Every test class that reaches the settings calls Init first.
    /// </summary>
    public static class TestSettings
    {
        /// <summary>
        /// The run's working folder; relative paths and the export roots land under it.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "rp-tests-" + Guid.NewGuid().ToString("N"));

        static TestSettings()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.CurrentDirectory = Root;
            Set(@"SOFTWARE\Velneto\RetailPlatform\MimeTypes", ".jpg", "image/jpeg");
            Set(@"SOFTWARE\Velneto\RetailPlatform\MimeTypes\mimetype_to_extension", "image/jpeg", ".jpg");
            Set(@"SOFTWARE\Velneto\RetailPlatform\TimeSyncSettings\Machines", "Master", "localhost");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice", "DeviceName", "Bluetooth");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice", "PrivateConfigurationKey", @"Devices\BluetoothCaptureDevice\Private");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice", "ValueConfigurationKey", @"DeviceManagerValues\Bluetooth");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice", "FileFilters", "*.jpg;*.png");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice", "DeviceInfo", "Bluetooth photo capture");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice\Private", "Drive", Path.Combine(Root, "bt", "B"));
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice\Private", "FileFolderNames", "DCIM");
            Set(@"SOFTWARE\Velneto\RetailPlatform\Devices\BluetoothCaptureDevice\Private", "MediaTypeKey", "Bluetooth");
            Set(@"SOFTWARE\Velneto\RetailPlatform\DeviceManagerValues\Bluetooth", "BluetoothBroadcastName", "Photo Kiosk");
            // The USB root is left out, so FulfillmentTemp takes its default for it.
            Set(@"SOFTWARE\Velneto\ExpressCart\PRODUCTS\DVD", "ExportDirectoryRoot", Path.Combine(Root, "dvd") + "/");
        }

        public static void Init()
        {
        }

        public static void Set(string key, string name, object value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                regKey.SetValue(name, value);
            }
        }
    }
}
