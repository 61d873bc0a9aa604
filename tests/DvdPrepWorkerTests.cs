/*
 * Runs the DVD prep worker the way the worker router does and checks what it reports and exports.
 * A DVD order arrives as a BeginDVDRenders and PrepDVDs pair, followed by a RENDERS_STARTED
 * notice, while a USB export arrives as a single task. Completions reach the test through
 * TaskComplete, which may be called while the test is reading, so they are kept under a lock and
 * polled for. Missing inputs raise alarms that the test answers as the operator would. The xUnit
 * collection keeps these tests from running in parallel with others that capture the log, since
 * one test swaps Console.Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RpWorkerWrapper;
using Velneto.RetailPlatform.AlarmHelper;
using Velneto.RetailPlatform.RpCommonCode;
using Xunit;
using Worker = RpDVDPrepWorker.RpDVDPrepWorker;

namespace Velneto.RetailPlatform.Tests
{
    /// <summary>
    /// The DVD prep worker as the worker router drives it, with the operator answering its alarms.
    /// </summary>
    [Collection("Captures the log")]
    public class DvdPrepWorkerTests
    {
        /// <summary>
        /// The router's callback: keeps each TaskComplete as "order task success".
        /// </summary>
        private class RecordingCallback : IWorkerCB
        {
            /// <summary>
            /// Guarded by a lock on itself, because TaskComplete can arrive from the worker while a
            /// test reads the list.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public void TaskComplete(int nOrderID, string bstrTaskName, bool bSuccess, int reason, bool bWriteXml)
            {
                lock (Calls)
                {
                    // Kept as, for example, "2001 PrepDVDs True".
                    Calls.Add(nOrderID + " " + bstrTaskName + " " + bSuccess);
                }
            }

            public string[] For(int order)
            {
                lock (Calls)
                {
                    // The trailing space in the prefix keeps order 200 from matching lines of
                    // order 2001.
                    return Calls.Where(call => call.StartsWith(order + " ")).ToArray();
                }
            }
        }

        private readonly RecordingCallback _callback = new RecordingCallback();
        private readonly Worker _worker = new Worker();
        /// <summary>
        /// Out values of the latest DoTask2 call: asynchronous, accepted, and a reason code.
        /// </summary>
        private bool _working;
        private bool _success;
        private int _reason;

        public DvdPrepWorkerTests()
        {
            OrderData.Init();
            // The callback is set and InitComponent called first; the uninitialized worker in
            // RefusesWorkItCannotDo shows that work is refused without InitComponent.
            _worker.WorkerWrapperCallback = _callback;
            _worker.InitComponent(string.Empty);
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about ten seconds, then asserts once more so a timeout
        /// fails with "timed out".
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Each half of the pair must be accepted as asynchronous work, and RENDERS_STARTED is sent
        /// after both.
        /// </summary>
        private void Pair(int order, int priority = 3)
        {
            _worker.DoTask2(order, Worker.BeginDVDRenders, priority, out _working, out _success, out _reason);
            Assert.True(_working && _success);
            _worker.DoTask2(order, Worker.PrepDVDs, priority, out _working, out _success, out _reason);
            Assert.True(_working && _success);
            _worker.NotifyTaskInfo(order, "RENDERS_STARTED", string.Empty);
        }

        private string[] Done(int order)
        {
            // PrepDVDs is awaited because it is reported after BeginDVDRenders, as
            // PreparesADvdOrder shows.
            WaitUntil(() => _callback.For(order).Any(call => call.StartsWith(order + " " + Worker.PrepDVDs)));
            return _callback.For(order);
        }

        private static RaisedAlarm Alarm(int order)
        {
            RaisedAlarm alarm = null;
            // order.Equals boxes the int, so the alarm's BOOrderId variable must be an int equal
            // to the order.
            WaitUntil(() => (alarm = AlarmHelper.AlarmHelper.RaisedAlarms.FirstOrDefault(a => order.Equals(a.Variable("BOOrderId")))) != null);
            return alarm;
        }

        private static string Folder(string path)
        {
            // Paths are built with backslashes and turned into slashes before the file system is
            // touched.
            return path.Replace('\\', '/');
        }

        private static string[] Files(string folder)
        {
            folder = Folder(folder);
            // Names are sorted ordinally so the result does not depend on directory order; a
            // missing folder gives an empty array.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray() : new string[0];
        }

        private static string[] Lines(string path)
        {
            return File.ReadAllLines(Folder(path));
        }

        [Fact]
        public void PreparesADvdOrder()
        {
            Pair(2001);
            Assert.Equal(new[] { "2001 BeginDVDRenders True", "2001 PrepDVDs True" }, Done(2001));
            string export = FulfillmentTemp.DVD(2001, 201);
            // The two files of one stem keep the first one's.
            Assert.Equal(new[] { "a.jpg", "a.png" }, Files(export + @"\DVD\PICTURES"));
            // Each mapping line is the exported name, a tab, then the input's name, so A.png is
            // exported as a.png.
            Assert.Equal(new[] { "a.jpg\ta.jpg", "a.png\tA.png" }, Lines(export + @"\JOB_DETAILS\VelnetoArchiveDVDMappingFile.txt"));
            string[] slides = Lines(export + @"\JOB_DETAILS\SlideShowList.txt");
            Assert.Equal(3, slides.Length);
            Assert.EndsWith(@"\DVD\PICTURES\a.jpg", slides[0]);
            // The third slide names title.jpg in the inputs folder rather than an exported copy.
            Assert.Equal(OrderData.Inputs + "/title.jpg", slides[2]);
        }

        [Fact]
        public void ExportsAUsbOrder()
        {
            // A USB export is a single task with no pairing and no RENDERS_STARTED.
            _worker.DoTask2(2002, Worker.ExportUSBData, 3, out _working, out _success, out _reason);
            Assert.True(_working && _success);
            WaitUntil(() => _callback.For(2002).Length > 0);
            Assert.Equal(new[] { "2002 ExportUSBData True" }, _callback.For(2002));
            Assert.Equal(new[] { "u.jpg" }, Files(FulfillmentTemp.USB(2002, 202)));
            // After the export, the product's completion status is 4.
            Assert.Equal(4, OrderData.CompletionStatus(202));
        }

        [Fact]
        public void AnswersACompleteOrderAndAHalfPairAtOnce()
        {
            _worker.DoTask2(2003, Worker.BeginDVDRenders, 3, out _working, out _success, out _reason);
            _worker.DoTask2(2003, Worker.PrepDVDs, 3, out _working, out _success, out _reason);
            // Order 2003 is answered synchronously: PrepDVDs reports not asynchronous but
            // successful, and BeginDVDRenders has already completed.
            Assert.False(_working);
            Assert.True(_success);
            Assert.Equal(new[] { "2003 BeginDVDRenders True" }, _callback.For(2003));

            // PrepDVDs without its BeginDVDRenders half is held, with no completion, until
            // QuitTask reports it failed right away.
            _worker.DoTask2(2004, Worker.PrepDVDs, 3, out _working, out _success, out _reason);
            Assert.True(_working && _success);
            Assert.Empty(_callback.For(2004));
            _worker.QuitTask(2004, Worker.PrepDVDs, true);
            Assert.Equal(new[] { "2004 PrepDVDs False" }, _callback.For(2004));
        }

        [Theory]
        [InlineData(2005, "Skip", 2, "True")]
        [InlineData(2006, "SkipAllErrors", 1, "True")]
        [InlineData(2007, "Cancel", 1, "False")]
        public void AMissingInputWaitsForTheOperator(int order, string choice, int alarms, string success)
        {
            Pair(order);
            for (int i = 0; i < alarms; i++)
            {
                RaisedAlarm alarm = Alarm(order);
                Assert.Equal("15-1", alarm.AlarmId);
                Assert.Equal(new[] { "Skip", "SkipAllErrors", "Cancel" }, alarm.Choices);
                Assert.True(AlarmHelper.AlarmHelper.Answer(alarm, choice));
            }
            Assert.Equal(order + " PrepDVDs " + success, Done(order).Last());
            string export = FulfillmentTemp.DVD(order, order - 1800);
            if (choice == "Cancel")
            {
                // Cancel removes the export folder and sets the product's completion status to 3.
                Assert.False(Directory.Exists(Folder(export)));
                Assert.Equal(3, OrderData.CompletionStatus(order - 1800));
            }
            else
            {
                // Only the input that was found is exported, and the slideshow lists it alone.
                Assert.Equal(new[] { "g.jpg" }, Files(export + @"\DVD\PICTURES"));
                Assert.Single(Lines(export + @"\JOB_DETAILS\SlideShowList.txt"));
            }
        }

        [Fact]
        public void AProductWithoutInputsIsAborted()
        {
            Pair(2008);
            RaisedAlarm alarm = Alarm(2008);
            // An alarm for a product without inputs offers Cancel only; after that answer the
            // order fails and product 208 has status 2.
            Assert.Equal("15-2", alarm.AlarmId);
            Assert.Equal(new[] { "Cancel" }, alarm.Choices);
            AlarmHelper.AlarmHelper.Answer(alarm, "Cancel");
            Assert.Equal("2008 PrepDVDs False", Done(2008).Last());
            Assert.Equal(2, OrderData.CompletionStatus(208));
        }

        [Theory]
        [InlineData(2009, "QuitTask")]
        [InlineData(2010, "ALL_DVD_PRODUCTS_CANCELED")]
        public void CancelingTheOrderDeletesItsPartialExport(int order, string how)
        {
            Pair(order);
            Alarm(order);
            // The product id is order % 1000 + 200, so order 2009 has product 209 and order 2010
            // has product 210.
            string export = FulfillmentTemp.DVD(order, order % 1000 + 200);
            // While the alarm waits, part of the export has already been written.
            Assert.Equal(new[] { "g.jpg" }, Files(export + @"\DVD\PICTURES"));
            if (how == "QuitTask")
            {
                _worker.QuitTask(order, Worker.PrepDVDs, true);
            }
            else
            {
                _worker.NotifyTaskInfo(order, how, string.Empty);
            }
            Assert.Equal(order + " PrepDVDs False", Done(order).Last());
            Assert.False(Directory.Exists(Folder(export)));
            // Cancelling the order also withdraws its pending alarm.
            Assert.DoesNotContain(AlarmHelper.AlarmHelper.RaisedAlarms, a => order.Equals(a.Variable("BOOrderId")));
        }

        [Fact]
        public void QuittingAUsbExportCancelsIt()
        {
            _worker.DoTask2(2019, Worker.ExportUSBData, 3, out _working, out _success, out _reason);
            // The export raises an alarm and stays waiting on it until QuitTask cancels it.
            Alarm(2019);
            _worker.QuitTask(2019, Worker.ExportUSBData, true);
            WaitUntil(() => _callback.For(2019).Length > 0);
            Assert.Equal(new[] { "2019 ExportUSBData False" }, _callback.For(2019));
        }

        [Fact]
        public void CancelingOneProductLetsTheOthersGoOn()
        {
            Pair(2011);
            RaisedAlarm alarm = Alarm(2011);
            // The task info names the cancelled product, 2111; product 2112 keeps being exported
            // while that alarm is still open.
            _worker.NotifyTaskInfo(2011, "DVD_PRODUCT_CANCELED", "2111");
            WaitUntil(() => Files(FulfillmentTemp.DVD(2011, 2112) + @"\DVD\PICTURES").Length == 1);
            AlarmHelper.AlarmHelper.Answer(alarm, "Skip");
            Assert.Equal("2011 PrepDVDs True", Done(2011).Last());
            // The order still succeeds, and the cancelled product has status 3.
            Assert.Equal(3, OrderData.CompletionStatus(2111));
        }

        [Fact]
        public void AWriterAttachedBeforeTheOrderIsQueuedIsReplayed()
        {
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // LoggingHelper writes to Console.Error, so the log is captured here and restored in
            // the finally block.
            Console.SetError(log);
            try
            {
                // The WriterAttached message arrives before order 2012 is queued, and it is held
                // until Pair queues the order.
                _worker.NotifyTaskInfo(2012, "WriterAttached", "212");
                Pair(2012);
                Done(2012);
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("A writer is attached for product 212", log.ToString());
            // Returning -1 shows the held message was replayed and removed rather than left
            // waiting.
            Assert.Equal(-1, RpDVDPrepWorker.WorkRequestQueue.UnhandledWriterAttachedMessages.FindAndRemoveProduct(2012));
        }

        [Fact]
        public void ChangingThePriorityReordersTheWork()
        {
            // The operator's console holds the worker while it raises the alarm of order 2013.
            ManualResetEvent release = new ManualResetEvent(false);
            // The handler blocks the worker for up to ten seconds while order 2013 raises its
            // alarm, so orders 2014 and 2015 are queued behind it.
            Action<RaisedAlarm> hold = alarm => release.WaitOne(10000);
            AlarmHelper.AlarmHelper.AlarmRaised += hold;
            try
            {
                Pair(2013);
                WaitUntil(() => AlarmHelper.AlarmHelper.RaisedAlarms.Any(a => 2013.Equals(a.Variable("BOOrderId"))));
                Pair(2014);
                Pair(2015);
                // Raising order 2015 from priority 3 to 9 moves it ahead of 2014.
                _worker.ChangeOrderPriority(2015, 9);
            }
            finally
            {
                AlarmHelper.AlarmHelper.AlarmRaised -= hold;
                // The worker is released in the finally block, so a failed assert cannot leave it
                // blocked.
                release.Set();
            }
            Done(2014);
            Done(2015);
            List<string> calls;
            lock (_callback.Calls)
            {
                calls = _callback.Calls.Where(call => call.Contains(Worker.PrepDVDs)).ToList();
            }
            Assert.Equal(new[] { "2015 PrepDVDs True", "2014 PrepDVDs True" }, calls);
            // Order 2013 is still waiting on its alarm; the Cancel answer lets it finish.
            AlarmHelper.AlarmHelper.Answer(Alarm(2013), "Cancel");
            Assert.Equal("2013 PrepDVDs False", Done(2013).Last());
        }

        [Fact]
        public void RefusesWorkItCannotDo()
        {
            Worker uninitialized = new Worker();
            // A worker without InitComponent refuses the task, raises alarm 20-1, and throws on a
            // priority change.
            uninitialized.DoTask2(2016, Worker.PrepDVDs, 3, out _working, out _success, out _reason);
            Assert.False(_success);
            Assert.Equal("20-1", Alarm(2016).AlarmId);
            Assert.ThrowsAny<Exception>(() => uninitialized.ChangeOrderPriority(2016, 5));

            // An unknown task name is refused synchronously, with the same alarm.
            _worker.DoTask2(2017, "BurnCDs", 3, out _working, out _success, out _reason);
            Assert.False(_working || _success);
            Assert.Equal("20-1", Alarm(2017).AlarmId);
        }

        [Fact]
        public void ExportedNamesAreLegalShortAndUnique()
        {
            Pair(2018);
            Assert.Equal("2018 PrepDVDs True", Done(2018).Last());
            string export = FulfillmentTemp.DVD(2018, 218);
            // ':' and '?' become '#'. The long names are cut to 64-character stems, and the
            // colliding one ends in "_1" within the same 64 characters. A repeated name gets "_1",
            // and PIC.png takes the stem of pic.jpg.
            Assert.Equal(new[]
            {
                "sun#set#.jpg\tsun:set?.jpg",
                "Holiday at the seaside with the whole family and the dog, photo .jpg\tHoliday at the seaside with the whole family and the dog, photo number 1.jpg",
                "Holiday at the seaside with the whole family and the dog, phot_1.jpg\tHoliday at the seaside with the whole family and the dog, photo number 2.jpg",
                "beach.jpg\tbeach.jpg",
                "beach_1.jpg\tbeach.jpg",
                "pic.jpg\tpic.jpg",
                "pic.png\tPIC.png",
            }, Lines(export + @"\JOB_DETAILS\VelnetoArchiveDVDMappingFile.txt"));
            // Every mapping line has its own exported picture.
            Assert.Equal(7, Files(export + @"\DVD\PICTURES").Length);
        }
    }
}
