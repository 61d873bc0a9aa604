/*
 * Drives one Bluetooth capture device the way the device manager and the Bluetooth stack would,
 * and checks the events it raises and the files it leaves behind. Pushed files go into a private
 * scratch folder and move to a public folder once complete. The constructor wires every device
 * event into one ordered list of text lines, and Start initializes the device and clears that
 * list. Each test then feeds the stack's callbacks in order and compares the whole list. With the
 * library's Bluetooth class, initialization succeeds but an inquiry finds no phone.
 */
using System.Collections.Generic;
using System.IO;
using Velneto.RetailPlatform.BluetoothCapture;
using Velneto.RetailPlatform.Device;
using Xunit;

namespace Velneto.RetailPlatform.Tests
{
    /// <summary>
    /// The capture device as the device manager and the Bluetooth stack drive it.
    /// </summary>
    public class BluetoothCaptureDeviceTests
    {
        /// <summary>
        /// Each test gets a new device; the first test shows that the static Instance then refers
        /// to this newest one.
        /// </summary>
        private readonly BluetoothCaptureDevice _device = new BluetoothCaptureDevice();
        /// <summary>
        /// Each raised event becomes one line here, in the order raised, so a test can assert the
        /// exact sequence.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        private readonly string _publicFolder = Path.Combine(TestSettings.Root, "bt", "B:", "DCIM");
        /// <summary>
        /// Pushed files are written here by Push before any callback, the way the stack writes them
        /// into the monitor's folder.
        /// </summary>
        private readonly string _privateFolder = Path.Combine(TestSettings.Root, "bt", "B:", "scratch_SS1");

        public BluetoothCaptureDeviceTests()
        {
            TestSettings.Init();
            // The public folder is emptied for each test, because tests count its files and
            // CheckForImages reports all of them.
            if (Directory.Exists(_publicFolder))
            {
                Directory.Delete(_publicFolder, true);
            }
            Directory.CreateDirectory(_publicFolder);
            _device.InitData += (name, data) => _events.Add("init " + data);
            // The joined file list has backslashes turned into slashes and the public folder
            // prefix removed, so a photo there is logged as "media /beach.JPG".
            _device.MediaFound += (name, files) => _events.Add("media " + string.Join(",", files).Replace('\\', '/').Replace(_publicFolder, ""));
            _device.WirelessObjectReceiveRequest += (type, name) => _events.Add("request " + name);
            _device.WirelessObjectReceiveProgressUpdate += (type, name, done, length) => _events.Add("progress " + name + " " + done + "/" + length);
            _device.WirelessObjectReceiveComplete += (type, name) => _events.Add("complete " + name);
            // An event without a file name leaves a trailing space, as in "error
            // TransferCancelledByConnection ".
            _device.WirelessObjectError += (type, error, name) => _events.Add("error " + error + " " + name);
        }

        /// <summary>
        /// InitDevice must succeed, and the image folder is set before StartServer so the server
        /// uses it; the init event is cleared so tests see only their own events.
        /// </summary>
        private void Start()
        {
            Assert.True(_device.InitDevice());
            _device.SetKioskBluetoothImageFolder(_publicFolder);
            _device.StartServer();
            _events.Clear();
        }

        /// <summary>
        /// The stack writes the pushed file into the monitor's folder, then reports it.
        /// </summary>
        private void Push(string name, bool secondGeneration)
        {
            File.WriteAllText(Path.Combine(_privateFolder, name), "data");
            // The second-generation callbacks take extra numeric arguments; the theories show both
            // families give the same events.
            if (secondGeneration)
            {
                _device.FileTransferRequest(name, 0);
                _device.FileTransferProgressUpdate(name, 0, 4, 4);
                _device.FileTransferComplete(name, 0);
            }
            else
            {
                _device.ObjectReceiveRequest(name);
                _device.ObjectTransferProgressUpdate(name, 4, 4);
                _device.ObjectTransferComplete(name);
            }
        }

        [Fact]
        public void InitializesWithTheDongleAndItsSettings()
        {
            Assert.Same(_device, BluetoothCaptureDevice.Instance);
            Assert.True(_device.InitDevice());
            Assert.Equal(DeviceStatusCode.NoError, _device.ErrorCode);
            // InitDevice raises exactly one InitData event, with this text.
            Assert.Equal(new[] { "init Bluetooth photo capture" }, _events);
            Assert.Equal("Bluetooth", _device.GetMediaType());
            _device.StartServer();
            // Before SetKioskBluetoothName is called, the monitor runs under this default name.
            Assert.Equal("Photo Kiosk", _device.WirelessMonitorName);
            Assert.True(Directory.Exists(_device.WirelessMonitorFolder));
        }

        [Fact]
        public void AnswersAsTheReleasedStackDoes()
        {
            Start();
            _device.SetKioskBluetoothName("Kiosk 7");
            // The library's SecurityMode3 returns 0, and the device answers 1 for it.
            Assert.Equal(1, _device.SetSecurityMode());
            Assert.False(_device.PerformGeneralInquiry());
            Assert.False(_device.NameDiscovery());
            DeviceClass deviceClass;
            int handle;
            // The library's GetDeviceInfo throws for every index, and the device turns that into
            // false with the handle set to -1.
            Assert.False(_device.GetBTDeviceInfo(0, out deviceClass, out handle));
            Assert.Equal(-1, handle);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APushedPhotoLandsInThePublicFolder(bool secondGeneration)
        {
            Start();
            Push("beach.jpg", secondGeneration);
            Assert.Equal(new[] { "request beach.jpg", "progress beach.jpg 4/4", "complete beach.jpg" }, _events);
            Assert.True(File.Exists(Path.Combine(_publicFolder, "beach.jpg")));
            // The photo is moved, not copied, out of the scratch folder.
            Assert.False(File.Exists(Path.Combine(_privateFolder, "beach.jpg")));
        }

        [Theory]
        [InlineData(false, "notes.txt")]
        [InlineData(true, "notes.txt")]
        [InlineData(false, "../notes.txt")]
        [InlineData(true, @"..\notes.txt")]
        public void AFileOfAnotherTypeIsRejected(bool secondGeneration, string name)
        {
            Start();
            // The scratch folder holds a notes.txt, and its parent folder holds another one.
            File.WriteAllText(Path.Combine(_privateFolder, "notes.txt"), "data");
            // A name with a folder part still names the file in the scratch folder only.
            string outside = Path.Combine(_privateFolder, "..", "notes.txt");
            File.WriteAllText(outside, "kept");
            if (secondGeneration)
            {
                _device.FileTransferRequest(name, 0);
            }
            else
            {
                _device.ObjectReceiveRequest(name);
            }
            // A name that is not a picture is rejected at the request itself: no progress, only an
            // InvalidPicture error, then complete.
            Assert.Equal(new[] { "request " + name, "error InvalidPicture " + name, "complete " + name }, _events);
            Assert.False(File.Exists(Path.Combine(_privateFolder, "notes.txt")));
            // The "../" and "..\" names delete only the scratch copy, while the file above the
            // scratch folder stays.
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void ATransferCompletedWithoutANameWasCancelled()
        {
            Start();
            _device.ObjectReceiveRequest("beach.jpg");
            _device.ObjectTransferProgressUpdate("beach.jpg", 2, 9);
            // A completion with a null name counts as cancelled: progress is raised at full length
            // (9/9), then an unnamed error, then complete under the name of the request.
            _device.ObjectTransferComplete(null);
            Assert.Equal(new[] { "request beach.jpg", "progress beach.jpg 2/9", "progress beach.jpg 9/9",
                "error TransferCancelledByConnection ", "complete beach.jpg" }, _events);
        }

        [Fact]
        public void ADisconnectDeletesThePartialFile()
        {
            Start();
            _device.FileTransferRequest("beach.jpg", 0);
            File.WriteAllText(Path.Combine(_privateFolder, "beach.jpg"), "da");
            // With 19 as the second argument, the partial file stays and no event is raised; only
            // the call with 0 deletes it and reports the cancel.
            _device.OnDisconnect(1, 19);
            Assert.True(File.Exists(Path.Combine(_privateFolder, "beach.jpg")));
            _device.OnDisconnect(1, 0);
            Assert.False(File.Exists(Path.Combine(_privateFolder, "beach.jpg")));
            Assert.Equal(new[] { "request beach.jpg", "error TransferCancelledByConnection ", "complete beach.jpg" }, _events);
        }

        [Fact]
        public void FindsTheMediaAndCleansTheFoldersUp()
        {
            Start();
            // With both folders empty there is nothing to find.
            Assert.False(_device.CheckForWirelessInputMedia());
            Push("beach.JPG", false);
            // An unfinished file left in the scratch folder.
            File.WriteAllText(Path.Combine(_privateFolder, "partial.png"), "d");
            Assert.True(_device.CheckForWirelessInputMedia());
            // Only the finished photo in the public folder is reported, and the upper-case
            // extension is accepted.
            _device.CheckForImages();
            Assert.Equal("media /beach.JPG", _events[_events.Count - 1]);

            // StopServer empties the scratch folder, removing partial.png, but leaves the public
            // photo until ResetDevice.
            _device.StopServer();
            Assert.False(_device.WirelessMonitorRunning);
            Assert.Empty(Directory.GetFiles(_privateFolder));
            Assert.Single(Directory.GetFiles(_publicFolder));
            _device.ResetDevice();
            Assert.Empty(Directory.GetFiles(_publicFolder));
        }
    }
}
