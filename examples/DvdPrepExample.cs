/*
 * Runs the DVD-prep worker for one order from the command line, acting as both its router and its
 * operator. Run gives the worker a callback, starts each task with DoTask2, and counts a task as
 * done when DoTask2 finishes it at once or when TaskComplete comes later. While tasks remain it
 * answers the alarms that are up. It then lists the export folder of the order's first product,
 * and the exit code says whether every task finished in time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RpWorkerWrapper;
using Velneto.RetailPlatform.AlarmHelper;
using Velneto.RetailPlatform.RpCommonCode;

namespace Velneto.RetailPlatform.Examples
{
    /// <summary>
    /// dvdprep --order N [--usb true] [--choice Skip|SkipAllErrors|Cancel] [--priority N]: does the
    /// worker router's part for one order, and the operator's for the alarms the worker raises.
    /// </summary>
    public static class DvdPrepExample
    {
        /// <summary>
        /// The router's callback: prints each TaskComplete.
        /// </summary>
        private class PrintingCallback : IWorkerCB
        {
            /// <summary>
            /// Finished tasks, counted by both TaskComplete and Run through Interlocked, so an
            /// increment made on another thread isn't lost; Run polls it to end its wait.
            /// </summary>
            public int Completed;

            public void TaskComplete(int nOrderID, string bstrTaskName, bool bSuccess, int reason, bool bWriteXml)
            {
                Console.WriteLine("TaskComplete: order {0}, {1}, success = {2}", nOrderID, bstrTaskName, bSuccess);
                Interlocked.Increment(ref Completed);
            }
        }

        /// <summary>
        /// Returns 0 when all tasks finished within about 60 seconds and 1 otherwise.
        /// </summary>
        public static int Run(Options options)
        {
            int order = int.Parse(options.Get("order", "1001"));
            int priority = int.Parse(options.Get("priority", "3"));
            // Only the exact value "true" turns USB mode on; any other value means DVD.
            bool usb = options.Get("usb", "false") == "true";
            string choice = options.Get("choice", "Skip");
            bool working;
            bool success;
            int reason;

            RpDVDPrepWorker.RpDVDPrepWorker worker = new RpDVDPrepWorker.RpDVDPrepWorker();
            PrintingCallback callback = new PrintingCallback();
            worker.WorkerWrapperCallback = callback;
            worker.InitComponent(string.Empty);
            // USB mode runs the one export task; DVD mode starts the renders first and then the
            // prep.
            string[] tasks = usb
                ? new[] { RpDVDPrepWorker.RpDVDPrepWorker.ExportUSBData }
                : new[] { RpDVDPrepWorker.RpDVDPrepWorker.BeginDVDRenders, RpDVDPrepWorker.RpDVDPrepWorker.PrepDVDs };
            foreach (string task in tasks)
            {
                worker.DoTask2(order, task, priority, out working, out success, out reason);
                Console.WriteLine("DoTask2({0}, {1}): working async = {2}, success = {3}", order, task, working, success);
                if (!working)
                {
                    // Done at once: no TaskComplete follows for this task.
                    Interlocked.Increment(ref callback.Completed);
                }
            }
            if (!usb)
            {
                // Sent only in DVD mode, after both tasks have been started.
                worker.NotifyTaskInfo(order, "RENDERS_STARTED", string.Empty);
            }

            // The operator answers each alarm with the choice given, where the alarm offers it.
            for (int waited = 0; callback.Completed < tasks.Length && waited < 600; waited++)
            {
                // Each pass reads a copy of the raised alarms, so Answer removing one doesn't
                // disturb the loop; there are at most 600 passes of 100 ms each.
                foreach (RaisedAlarm alarm in Velneto.RetailPlatform.AlarmHelper.AlarmHelper.RaisedAlarms)
                {
                    // An alarm that doesn't offer the requested choice gets its last choice: with
                    // --choice Cancel and choices Skip/Retry, the answer is Retry.
                    string answer = Array.IndexOf(alarm.Choices ?? new string[0], choice) >= 0 ? choice : alarm.Choices[alarm.Choices.Length - 1];
                    Console.WriteLine("Alarm {0} for order {1}, product {2}, choices {3}: answered {4}", alarm.AlarmId,
                        alarm.Variable("BOOrderId"), alarm.Variable("BOProdId") ?? "-", string.Join("/", alarm.Choices ?? new string[0]), answer);
                    Velneto.RetailPlatform.AlarmHelper.AlarmHelper.Answer(alarm, answer);
                }
                Thread.Sleep(100);
            }

            string product = usb ? FulfillmentTemp.USB(order, 0) : FulfillmentTemp.DVD(order, 0);
            // Drops the product path's last two characters and makes its separators forward
            // slashes, collapsing doubled ones: "C:\out\\1001\x0" becomes "C:/out/1001/".
            string folder = product.Substring(0, product.Length - 2).Replace('\\', '/').Replace("//", "/");
            Console.WriteLine("Export folder {0}:", folder);
            if (Directory.Exists(folder))
            {
                List<string> files = new List<string>(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
                // Sorted ordinally so the listing comes out in the same order on every run.
                files.Sort(StringComparer.Ordinal);
                foreach (string file in files)
                {
                    // Printed relative to the folder; only .txt files also have their lines
                    // printed.
                    Console.WriteLine("  {0}", file.Substring(folder.Length));
                    if (file.EndsWith(".txt"))
                    {
                        foreach (string line in File.ReadAllLines(file))
                        {
                            Console.WriteLine("      {0}", line);
                        }
                    }
                }
            }
            // A nonzero result means the wait ran out with tasks still unfinished.
            return callback.Completed < tasks.Length ? 1 : 0;
        }
    }
}
