/*
 * xUnit tests for the RpCommonCode helpers: FileHelper on a throwaway folder, both Serializer
 * formats, the extension methods and SystemTime, MDB record and schema equality, QueueThread, the
 * clamping in DateTimeSetup, the FulfillmentTemp export folders, and two small parts. xUnit makes
 * a new instance of the class for each test, so constructors run once per test. Classes that read
 * settings call TestSettings.Init first, which sets up the registry values and makes
 * TestSettings.Root the current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Velneto.RetailPlatform.RpCommonCode;
using Xunit;

namespace Velneto.RetailPlatform.Tests
{
    public class FileHelperTests
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own folder. Format "N" is 32 hex digits
        /// with no dashes.
        /// </summary>
        private readonly string _folder = Path.Combine(TestSettings.Root, "files-" + Guid.NewGuid().ToString("N"));

        public FileHelperTests()
        {
            TestSettings.Init();
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            File.WriteAllText(Path.Combine(_folder, "a.jpg"), "a");
            File.WriteAllText(Path.Combine(_folder, "sub", "b.jpg"), "b");
            // The read-only file shows that the copy keeps the content, that MakeAllFilesWritable
            // clears the attribute, and that DeleteDirectory still removes the tree.
            File.SetAttributes(Path.Combine(_folder, "sub", "b.jpg"), FileAttributes.ReadOnly);
        }

        [Fact]
        public void CopiesTreesAndFilesThenDeletesThem()
        {
            string copy = _folder + "-copy";
            FileHelper.CopyDirectory(_folder, copy, null);
            Assert.Equal("b", File.ReadAllText(Path.Combine(copy, "sub", "b.jpg")));
            Assert.True(FileHelper.MakeAllFilesWritable(copy, null));
            Assert.False(new FileInfo(Path.Combine(copy, "sub", "b.jpg")).IsReadOnly);

            // The result is a fresh name in the copy folder that ends in "_copy.jpg".
            string unique = FileHelper.CreateUniqueFilename(copy + "/", "copy", "jpg");
            Assert.EndsWith("_copy.jpg", unique);
            Assert.Null(new FileHelper().WriteData(Path.Combine(_folder, "a.jpg"), unique, null));
            Assert.Equal("a", File.ReadAllText(unique));
            Assert.True(FileHelper.DeleteFile(unique, null));
            Assert.False(File.Exists(unique));

            // DeleteAllFiles removes files at every depth but leaves the folders, including sub.
            Assert.True(FileHelper.DeleteAllFiles(copy, null));
            Assert.Empty(Directory.GetFiles(copy, "*", SearchOption.AllDirectories));
            Assert.True(Directory.Exists(Path.Combine(copy, "sub")));
            Assert.True(FileHelper.DeleteDirectory(_folder, null));
            Assert.False(Directory.Exists(_folder));
        }

        [Fact]
        public void MissingPathsAreReportedNotThrown()
        {
            string missing = Path.Combine(_folder, "missing");
            // A missing file counts as deleted, while MakeFileWritable and DeleteDirectory report
            // false for a missing path.
            Assert.True(FileHelper.DeleteFile(missing, null));
            Assert.False(FileHelper.MakeFileWritable(missing, null));
            Assert.False(FileHelper.DeleteDirectory(missing, null));
            Assert.NotNull(new FileHelper().WriteData(missing, Path.Combine(_folder, "x"), null));
            // A null folder throws, but a missing folder only returns false. CopyDirectory, by
            // contrast, throws for a missing source.
            Assert.Throws<ArgumentNullException>(() => FileHelper.DeleteAllFiles(null, null));
            Assert.False(FileHelper.DeleteAllFiles(missing, null));
            Assert.Throws<DirectoryNotFoundException>(() => FileHelper.CopyDirectory(missing, missing + "2", null));
        }

        [Fact]
        public void MimeTypesAndExtensionsComeFromTheSettings()
        {
            // The lookup uses the registry values that TestSettings writes. It matches ".JPG"
            // regardless of case and a backslash path, and an unregistered type gives null.
            Assert.Equal("image/jpeg", FileHelper.GetMimeType(@"photos\IMG.JPG", null));
            Assert.Null(FileHelper.GetMimeType("notes.txt", null));
            Assert.Equal(".jpg", FileHelper.GetFileExt("image/jpeg", null));
            Assert.Null(FileHelper.GetFileExt("text/plain", null));
        }

        [Fact]
        public void PathsAreResolved()
        {
            // A file URI becomes its local path and an http URI gives null. UNC paths and relative
            // names come back unchanged.
            Assert.Equal("/data/a.jpg", FileHelper.GetFilePath("file:///data/a.jpg"));
            Assert.Null(FileHelper.GetFilePath("http://host/a.jpg"));
            Assert.Equal(@"\\server\a.jpg", FileHelper.GetFilePath(@"\\server\a.jpg"));
            Assert.Equal("a.jpg", FileHelper.GetFilePath("a.jpg"));
            // A relative name is joined onto the base, and a rooted path is kept. With nulls, the
            // result is the current directory, which TestSettings set to Root.
            Assert.Equal("/work/a.jpg", FileHelper.QualifyPath("a.jpg", "/work"));
            Assert.Equal("/data", FileHelper.QualifyPath("/data", "/work"));
            Assert.Equal(TestSettings.Root, FileHelper.QualifyPath(null, null));
        }
    }

    public class SerializerTests
    {
        /// <summary>
        /// Marked Serializable so that the BinaryFormatter mode can write it.
        /// </summary>
        [Serializable]
        public class Order
        {
            public int Id;
            public List<string> Items = new List<string>();
        }

        [Fact]
        public void RoundTripsAnObject()
        {
            Order order = new Order { Id = 7 };
            order.Items.Add("print");
            Serializer serializer = new Serializer();
            Order back = (Order)serializer.Deserialize(serializer.Serialize(order));
            Assert.Equal(7, back.Id);
            Assert.Equal("print", back.Items[0]);
        }

        [Fact]
        public void ReadsTheOtherFormatAsFallback()
        {
            // Bytes written in either format are read by a Serializer set to the other format.
            byte[] binary = new Serializer(Serializer.SerializationType.BinaryFormatter).Serialize(new Order { Id = 3 });
            Assert.Equal(3, ((Order)new Serializer().Deserialize(binary)).Id);
            byte[] contract = new Serializer().Serialize(new Order { Id = 4 });
            Assert.Equal(4, ((Order)new Serializer(Serializer.SerializationType.BinaryFormatter).Deserialize(contract)).Id);
        }
    }

    public class ExtensionTests
    {
        [Fact]
        public void EnumerablesAndDictionariesPrint()
        {
            List<string> list = new List<string> { "a", null, "O'Hara" };
            // Items are comma separated with no spaces, null shows as <null>, and the whole list
            // is wrapped in angle brackets.
            Assert.Equal("<a,<null>,O'Hara>", list.ToReadableString());
            // The null is left out and the quote is doubled, so O'Hara becomes 'O''Hara'. An empty
            // list throws instead of giving "IN ()".
            Assert.Equal("IN ('a','O''Hara')", list.ToSQLSelectInClause());
            Assert.Throws<ArgumentException>(() => new List<int>().ToSQLSelectInClause());
            // The second argument true makes the match ignore case.
            Assert.True(list.Contains("A", true));
            Assert.False(list.Contains("A", false));
            Assert.True(((List<int>)null).IsNullOrEmpty());
            // PopAt removes the item as well as returning it, so three items become two.
            Assert.Equal("a", list.PopAt(0));
            Assert.Equal(2, list.Count);
            Assert.Equal("x=1", new Dictionary<string, int> { { "x", 1 } }.ToReadableString());
            Assert.Equal("x=<null>", new Dictionary<string, string> { { "x", null } }.ToReadableString());
        }

        [Fact]
        public void TypesDatesAndClock()
        {
            // bool? maps the same as bool; a type with no mapping, such as decimal, throws.
            Assert.Equal("nvarchar (255)", typeof(string).ToSQLFieldTypeString());
            Assert.Equal("bit", typeof(bool?).ToSQLFieldTypeString());
            Assert.Throws<NotSupportedException>(() => typeof(decimal).ToSQLFieldTypeString());
            DateTime t = new DateTime(2020, 1, 1, 10, 0, 0);
            // A 5 ms difference compares as equal (0), while a time one second later compares as
            // less (-1).
            Assert.Equal(0, t.CompareDateTimeAsStrings(t.AddMilliseconds(5)));
            Assert.Equal(-1, t.CompareDateTimeAsStrings(t.AddSeconds(1)));
            // The delegate is swapped and then put back, so that later code sees the real clock
            // again.
            Func<DateTime> now = SystemTime.Now;
            SystemTime.Now = () => t;
            Assert.Equal(t, SystemTime.Now());
            SystemTime.Now = now;
        }

        [Fact]
        public void MdbRecordsAndSchemasCompareByContent()
        {
            MDBRecordData a = new MDBRecordData { { "id", 1 }, { "name", null } };
            MDBRecordData b = new MDBRecordData { { "id", 1 }, { "name", null } };
            // Equality goes by field content, null values included.
            Assert.True(a.Equals(b));
            b["id"] = 2;
            Assert.False(a.Equals(b));
            // A record with fewer fields is not equal.
            Assert.False(a.Equals(new MDBRecordData { { "id", 1 } }));
            Assert.True(new MDBTableSchema { { "id", typeof(int) } }.Equals(new MDBTableSchema { { "id", typeof(int) } }));
            Assert.False(new MDBTableSchema { { "id", typeof(int) } }.Equals(new MDBTableSchema { { "id", typeof(string) } }));
            // Records and schemas serve as hashtable keys, and one with more fields is not equal.
            b["id"] = 1;
            Assert.True(new System.Collections.Hashtable { { a, "a" } }.ContainsKey(b));
            Assert.False(new MDBRecordData { { "id", 1 } }.Equals(a));
            MDBTableSchema schema = new MDBTableSchema { { "id", typeof(int) }, { "name", typeof(string) } };
            // The same fields added in another order give the same hash and compare equal, so the
            // lookup succeeds.
            Assert.True(new System.Collections.Hashtable { { schema, "s" } }.ContainsKey(new MDBTableSchema { { "name", typeof(string) }, { "id", typeof(int) } }));
            Assert.False(new MDBTableSchema { { "id", typeof(int) } }.Equals(schema));
        }
    }

    public class QueueThreadTests
    {
        /// <summary>
        /// Records "id@threadname" so that the test can check which thread ran each task. The lock
        /// guards the list shared with the test thread.
        /// </summary>
        private class RecordingTask : Task
        {
            private readonly List<string> _done;
            public RecordingTask(string id, List<string> done)
            {
                ClientId = id;
                _done = done;
            }
            public override void DoTask()
            {
                if (ClientId == "bad")
                {
                    throw new InvalidOperationException("bad task");
                }
                lock (_done)
                {
                    _done.Add(ClientId + "@" + Thread.CurrentThread.Name);
                }
            }
        }

        [Fact]
        public void RunsTasksInOrderOnItsThread()
        {
            List<string> done = new List<string>();
            using (QueueThread queue = new QueueThread("worker"))
            {
                Assert.True(queue.AddTask(new RecordingTask("1", done)));
                RecordingTask bad = new RecordingTask("bad", done);
                Assert.True(queue.AddTask(bad));
                // Tasks run one after another on the single queue thread, so once this waiting
                // call returns, "1" and "bad" have already run.
                Assert.True(queue.AddTaskAndWait(new RecordingTask("2", done)));
                Assert.Equal(new[] { "1@worker", "2@worker" }, done);
                // The exception from DoTask is kept on the task, and the queue goes on to run "2".
                Assert.True(bad.IsCallbackException);
                Assert.IsType<InvalidOperationException>(bad.CallbackException);
                Assert.Equal("worker", queue.ThreadName);
            }
        }

        private class BlockingTask : Task
        {
            /// <summary>
            /// Tells the test that DoTask has begun; the task then sleeps forever, which keeps the
            /// queue thread busy.
            /// </summary>
            public readonly ManualResetEvent Started = new ManualResetEvent(false);
            public override void DoTask()
            {
                Started.Set();
                Thread.Sleep(Timeout.Infinite);
            }
        }

        [Fact]
        public void RefusesTasksAfterDispose()
        {
            QueueThread queue = new QueueThread();
            queue.Dispose();
            Assert.False(queue.AddTask(new RecordingTask("late", new List<string>())));
            bool added = true;
            // Runs on a background thread joined with a 5 s limit, so a call that blocked would
            // fail the test instead of hanging the run.
            Thread caller = new Thread(() => added = queue.AddTaskAndWait(new RecordingTask("late", new List<string>()))) { IsBackground = true };
            caller.Start();
            Assert.True(caller.Join(5000));
            Assert.False(added);
        }

        [Fact]
        public void DisposeReleasesTheTasksItDrops()
        {
            QueueThread queue = new QueueThread();
            BlockingTask running = new BlockingTask();
            RecordingTask queued = new RecordingTask("queued", new List<string>());
            queue.AddTask(running);
            // Waiting here makes sure that "queued" sits behind a task that is already running.
            running.Started.WaitOne();
            queue.AddTask(queued);
            queue.Dispose();
            // The dropped task's completion is already set (a timeout of 0). The running task's is
            // set within 5 s, even though its DoTask never returns.
            Assert.True(queued.WaitForCompletion.WaitOne(0));
            Assert.True(running.WaitForCompletion.WaitOne(5000));
        }
    }

    public class DateTimeSetupTests
    {
        [Fact]
        public void EditsThePendingTimeFieldByField()
        {
            DateTimeSetup setup = new DateTimeSetup();
            Assert.False(setup.ChangesMade);
            // A change before any read starts from the clock's time.
            setup.ChangeYear(1);
            Assert.True(setup.ChangesMade);
            Assert.Equal(DateTime.Now.Year + 1, setup.DateTime.Year);
            setup.DateTime = new DateTime(2024, 1, 31, 22, 58, 0);
            Assert.True(setup.ChangesMade);
            setup.ChangeMonth(1);
            // Moving the month clamps the day: January 31 plus one month is February 29 in 2024,
            // and adding a year then gives February 28, 2025.
            Assert.Equal(new DateTime(2024, 2, 29, 22, 58, 0), setup.DateTime);
            setup.ChangeYear(1);
            Assert.Equal(new DateTime(2025, 2, 28, 22, 58, 0), setup.DateTime);
            setup.ChangeHour(1);
            setup.ChangeMinute(-5);
            setup.ChangeDay(-2);
            // From 2025-02-28 22:58, one hour more gives 23, five minutes less gives 53, and two
            // days less gives the 26th.
            Assert.Equal(new DateTime(2025, 2, 26, 23, 53, 0), setup.DateTime);
        }

        [Fact]
        public void ClampsEachFieldAndTheYears()
        {
            DateTimeSetup setup = new DateTimeSetup();
            setup.DateTime = new DateTime(1999, 12, 30, 23, 59, 0);
            // A year below 2007 is raised to 2007.
            Assert.Equal(2007, setup.DateTime.Year);
            setup.ChangeDay(5);
            setup.ChangeMonth(3);
            setup.ChangeHour(2);
            setup.ChangeMinute(2);
            // Each field stops at its maximum instead of carrying over: day 30+5 gives 31, month
            // 12+3 gives 12, hour 23+2 gives 23 and minute 59+2 gives 59.
            Assert.Equal(new DateTime(2007, 12, 31, 23, 59, 0), setup.DateTime);
            setup.ChangeYear(100);
            // The years are capped at 2040.
            Assert.Equal(2040, setup.DateTime.Year);
            setup.ChangeYear(-100);
            setup.ChangeMonth(-20);
            setup.ChangeDay(-40);
            setup.ChangeHour(-30);
            setup.ChangeMinute(-70);
            // Each change runs down to the field's minimum, giving 2007-01-01 00:00.
            Assert.Equal(new DateTime(2007, 1, 1, 0, 0, 0), setup.DateTime);
        }
    }

    public class FulfillmentTempTests
    {
        public FulfillmentTempTests()
        {
            TestSettings.Init();
        }

        [Fact]
        public void ExportFoldersComeFromTheConfigStoreOrTheDefault()
        {
            // Backslashes and doubled slashes are made into single slashes, so the checks do not
            // depend on how the parts were joined.
            string dvd = FulfillmentTemp.DVD(12, 3).Replace('\\', '/').Replace("//", "/");
            Assert.StartsWith(Path.Combine(TestSettings.Root, "dvd") + "/", dvd);
            Assert.EndsWith("/12/3", dvd);
            // The USB root is not in the test's config store.
            string usb = FulfillmentTemp.USB(12, 3).Replace('\\', '/').Replace("//", "/");
            // The default root ends up below the working folder, so the result holds both Root and
            // the default's text.
            Assert.StartsWith(TestSettings.Root, usb);
            Assert.EndsWith("C:/temp/ExportDirectory/12/3", usb);
        }
    }

    public class SmallPartsTests
    {
        [Fact]
        public void NullFileCopyStrategyCopiesNothing()
        {
            string associated;
            Assert.Null(NullFileCopyStrategy.Instance.DoCopyOf("a.jpg"));
            // Both overloads return null, and the out value is null as well.
            Assert.Null(NullFileCopyStrategy.Instance.DoCopyOf("a.jpg", "copy_", "a.txt", out associated));
            Assert.Null(associated);
        }

        [Fact]
        public void UnsafeHeaderParsingIsNotAllowedUnderMono()
        {
            new HttpUnsafeHeaderParsing().Allow();
            // After Allow, IsAllowed still reads false on this runtime.
            Assert.False(HttpUnsafeHeaderParsing.IsAllowed);
        }
    }
}
