using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Velneto.RetailPlatform.RpCommonCode;
using Xunit;

namespace Velneto.RetailPlatform.Tests
{
    /// <summary>
    /// The jobs of RpCommonCode that call Windows, run against the stand-ins in stubs/.
    /// </summary>
    [Collection("Captures the log")]
    public class WindowsStandInTests
    {
        /// <summary>
        /// A new log per test instance, so each test sees only its own calls; Recorded returns an
        /// empty array until something has been written.
        /// </summary>
        private readonly string _record = Path.Combine(TestSettings.Root, "kernel32-" + Guid.NewGuid().ToString("N") + ".log");
        private readonly string _cookies = Path.Combine(TestSettings.Root, "cookies-" + Guid.NewGuid().ToString("N"));

        public WindowsStandInTests()
        {
            TestSettings.Init();
            Environment.SetEnvironmentVariable("KERNEL32_STUB_RECORD", _record);
            Directory.CreateDirectory(_cookies);
            Environment.SetEnvironmentVariable("WININET_STUB_CACHE", _cookies);
        }

        private string[] Recorded()
        {
            return File.Exists(_record) ? File.ReadAllLines(_record) : new string[0];
        }

        private void AddCookie(string url, string data)
        {
            StringBuilder name = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(url))
            {
                char c = (char)b;
                // Letters, digits and ".-_@" are kept, and every other byte becomes %XX in
                // upper-case hex, so ':' becomes %3A and '/' becomes %2F.
                name.Append(char.IsLetterOrDigit(c) || ".-_@".IndexOf(c) >= 0 ? c.ToString() : "%" + b.ToString("X2"));
            }
            File.WriteAllText(Path.Combine(_cookies, name.ToString()), data);
        }

        private int CookieCount()
        {
            return Directory.GetFiles(_cookies).Length;
        }

        [Fact]
        public void SavingTheDateAndTimeSetsTheClockOnAWholeMinute()
        {
            DateTimeSetup setup = new DateTimeSetup();
            setup.SaveDateTimeSettings();
            // Saving with no pending change makes no call.
            Assert.Empty(Recorded());

            setup.DateTime = new DateTime(2030, 5, 6, 7, 8, 9);
            setup.ChangeMinute(1);
            setup.SaveDateTimeSettings();
            // The seconds are dropped: 07:08:09 plus one minute is set as 07:09:00.000.
            Assert.Equal(new[] { "SetLocalTime 2030-05-06 07:09:00.000" }, Recorded());
            // The next read takes the clock again, and the edit is no longer pending.
            Assert.NotEqual(2030, setup.DateTime.Year);
            Assert.False(setup.ChangesMade);
        }

        [Fact]
        public void LowFragmentationIsSetOnEveryHeap()
        {
            LowFragmentationHeaps.SetLowFragmentationHeaps();
            string[] lines = Recorded();
            // A single call is recorded.
            Assert.Single(lines);
            Assert.Matches(@"^HeapSetInformation 0x[0-9a-f]+ 0 2$", lines[0]);
        }

        [Fact]
        public void DeletesTheCookiesOfAHost()
        {
            AddCookie("Cookie:kiosk@shop.example.com/", "session=1");
            AddCookie("Cookie:kiosk@shop.example.com/cart/", "basket=2");
            AddCookie("Cookie:kiosk@SHOP.example.com/", "session=3");
            AddCookie("Cookie:kiosk@other.example.org/", "session=4");

            InternetCacheWrapper.DeleteCacheCookies(new Uri("http://shop.example.com/"), false, new Regex("session"));
            // The first call removes one of the host's cookies, and the second removes one more.
            // With the flag true, the rest of that host goes, leaving only the other host's
            // cookie.
            Assert.Equal(3, CookieCount());
            InternetCacheWrapper.DeleteCacheCookies(new Uri("http://shop.example.com/"), false, null);
            Assert.Equal(2, CookieCount());
            InternetCacheWrapper.DeleteCacheCookies(new Uri("http://shop.example.com/"), true, null);
            Assert.Equal(new[] { "session=4" }, Array.ConvertAll(Directory.GetFiles(_cookies), File.ReadAllText));
            InternetCacheWrapper.DeleteAllCacheCookies();
            Assert.Equal(0, CookieCount());
            // An empty cache ends the enumeration at once.
            Thread caller = new Thread(InternetCacheWrapper.DeleteAllCacheCookies) { IsBackground = true };
            caller.Start();
            Assert.True(caller.Join(5000));
        }

        [Fact]
        public void SyncsTheTimeWithAMachineThatResolves()
        {
            // A name that resolves succeeds, also with a UNC prefix and a workgroup. An
            // unresolvable host or a name with extra words fails, and an empty name returns true.
            Assert.True(TimeSync.Instance.Sync("localhost"));
            Assert.True(TimeSync.Instance.Sync(@"\\localhost", "WORKGROUP"));
            Assert.False(TimeSync.Instance.Sync("no-such-host.invalid"));
            Assert.False(TimeSync.Instance.Sync("localhost & del x"));
            Assert.True(TimeSync.Instance.Sync(""));
        }

        [Fact]
        public void SyncsWithTheMasterFromTheSettingsInTheBackground()
        {
            const string key = @"SOFTWARE\Velneto\RetailPlatform\TimeSyncSettings\Machines";
            // The master is read from the settings on each call, so changing it between calls
            // changes the result.
            TestSettings.Set(key, "Master", "no-such-host.invalid");
            Assert.False(TimeSync.Instance.Sync());
            TestSettings.Set(key, "Master", "localhost");
            Assert.True(TimeSync.Instance.Sync());

            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // Captures Console.Error, where the background sync reports success. The loop waits up
            // to 100 × 100 ms = 10 s, and finally puts the original writer back.
            Console.SetError(log);
            try
            {
                Assert.True(TimeSync.Instance.SyncBackground());
                for (int i = 0; i < 100 && !log.ToString().Contains("Time successfully synchronized with localhost"); i++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("Time successfully synchronized with localhost", log.ToString());
        }
    }
}
