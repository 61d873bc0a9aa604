/*
 * Exercises the common code library from the console and prints what each call returns. With
 * --file it runs the file helpers on that file and on a uniquely named copy of it. It then copies
 * the folder tree to a sibling "-copy" folder and deletes that copy again. It serializes the
 * folder's file list and prints the DVD and USB export folders for the order and product. It runs
 * two tasks on a QueueThread and switches on unsafe header parsing and low-fragmentation heaps.
 * When the options ask for it, it deletes a host's cached cookies, syncs the clock, and sets the
 * date and time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Velneto.RetailPlatform.RpCommonCode;

namespace Velneto.RetailPlatform.Examples
{
    /// <summary>
    /// common --folder DIR --file FILE [--order N --product N] [--cookie-host HOST [--cookie-match REGEX]]
    /// [--sync MACHINE] [--datetime "yyyy-MM-dd HH:mm"]: runs the common code library's jobs on the
    /// input and prints what each call returns.
    /// </summary>
    public static class CommonExample
    {
        /// <summary>
        /// Prints its ClientId and the name of the thread running it, so the output shows which
        /// thread each queued task ran on.
        /// </summary>
        private class PrintTask : Task
        {
            public override void DoTask()
            {
                Console.WriteLine("QueueThread: task {0} ran on thread '{1}'", ClientId, System.Threading.Thread.CurrentThread.Name);
            }
        }

        public static int Run(Options options)
        {
            string folder = options.Get("folder", ".");
            string file = options.Get("file");
            // Both numbers default to 1; a value that is not a number makes int.Parse throw before
            // any work is done.
            int order = int.Parse(options.Get("order", "1"));
            int product = int.Parse(options.Get("product", "1"));

            if (file != null)
            {
                Console.WriteLine("GetFilePath(\"{0}\") = {1}", new Uri(Path.GetFullPath(file)), FileHelper.GetFilePath(new Uri(Path.GetFullPath(file)).ToString()));
                string mimeType = FileHelper.GetMimeType(file, null);
                Console.WriteLine("GetMimeType(\"{0}\") = {1}", file, mimeType ?? "null");
                // GetFileExt is called only when a MIME type was found; otherwise "null" is
                // printed.
                Console.WriteLine("GetFileExt(\"{0}\") = {1}", mimeType, mimeType == null ? "null" : FileHelper.GetFileExt(mimeType, null) ?? "null");
                Console.WriteLine("QualifyPath(\"{0}\", \"{1}\") = {2}", Path.GetFileName(file), folder, FileHelper.QualifyPath(Path.GetFileName(file), folder));
                string copy = FileHelper.CreateUniqueFilename(folder, "copy", Path.GetExtension(file));
                Console.WriteLine("CreateUniqueFilename = {0}", copy);
                // WriteData returns null when the copy succeeds and an error text otherwise.
                Console.WriteLine("WriteData = {0}", new FileHelper().WriteData(file, copy, null) ?? "null (copied)");
                Console.WriteLine("MakeFileWritable = {0}", FileHelper.MakeFileWritable(copy, null));
                // Deleting the copy again leaves the folder as it was, apart from the original
                // file.
                Console.WriteLine("DeleteFile = {0}", FileHelper.DeleteFile(copy, null));
                Console.WriteLine("NullFileCopyStrategy.DoCopyOf = {0}", NullFileCopyStrategy.Instance.DoCopyOf(file) ?? "null");
            }

            // TrimEnd keeps a trailing slash out of the name, so "/home/u/photos/" gives
            // "/home/u/photos-copy" rather than "/home/u/photos/-copy".
            string treeCopy = Path.GetFullPath(folder).TrimEnd('/') + "-copy";
            FileHelper.CopyDirectory(folder, treeCopy, null);
            // Counts files in all subfolders, so the number can be checked against the source
            // tree.
            Console.WriteLine("CopyDirectory to {0}: {1} files", treeCopy, Directory.GetFiles(treeCopy, "*", SearchOption.AllDirectories).Length);
            Console.WriteLine("MakeAllFilesWritable = {0}", FileHelper.MakeAllFilesWritable(treeCopy, null));
            Console.WriteLine("DeleteAllFiles = {0}", FileHelper.DeleteAllFiles(treeCopy, null));
            Console.WriteLine("DeleteDirectory = {0}", FileHelper.DeleteDirectory(treeCopy, null));

            // GetFiles does not recurse, so only the folder's own files are listed.
            List<string> names = new List<string>(Directory.GetFiles(folder));
            Serializer serializer = new Serializer();
            byte[] bytes = serializer.Serialize(names);
            // The bytes are deserialized and cast back to List<string>, so the round trip can be
            // compared with the original list.
            Console.WriteLine("Serializer: {0} bytes, back: {1}", bytes.Length, ((List<string>)serializer.Deserialize(bytes)).ToReadableString());
            // An empty folder prints "(no files)" instead of building an IN clause from an empty
            // list.
            Console.WriteLine("ToSQLSelectInClause = {0}", names.IsNullOrEmpty() ? "(no files)" : names.ToSQLSelectInClause());
            Console.WriteLine("DVD export folder = {0}", FulfillmentTemp.DVD(order, product));
            Console.WriteLine("USB export folder = {0}", FulfillmentTemp.USB(order, product));

            // The first task is only queued, and the second is queued and waited for; the using
            // block disposes the queue after that.
            using (QueueThread queue = new QueueThread("ExampleQueue"))
            {
                queue.AddTask(new PrintTask { ClientId = "first" });
                queue.AddTaskAndWait(new PrintTask { ClientId = "second" });
            }

            HttpUnsafeHeaderParsing headerParsing = new HttpUnsafeHeaderParsing();
            headerParsing.Allow();
            Console.WriteLine("HttpUnsafeHeaderParsing.IsAllowed = {0}", HttpUnsafeHeaderParsing.IsAllowed);

            LowFragmentationHeaps.SetLowFragmentationHeaps();
            Console.WriteLine("SetLowFragmentationHeaps done");

            string host = options.Get("cookie-host");
            if (host != null)
            {
                string match = options.Get("cookie-match");
                // The host is wrapped in an http URI; the regex is built only when --cookie-match
                // is given, and null is passed otherwise.
                InternetCacheWrapper.DeleteCacheCookies(new Uri("http://" + host + "/"), true, match == null ? null : new Regex(match));
                Console.WriteLine("DeleteCacheCookies({0}) done", host);
            }

            string machine = options.Get("sync");
            // Without --sync, the Sync overload with no arguments is called.
            Console.WriteLine("TimeSync.Sync({0}) = {1}", machine ?? "master from the settings",
                machine == null ? TimeSync.Instance.Sync() : TimeSync.Instance.Sync(machine));

            string dateTime = options.Get("datetime");
            if (dateTime != null)
            {
                DateTimeSetup setup = new DateTimeSetup();
                // DateTime.Parse uses the current culture's rules to read the --datetime text.
                setup.DateTime = DateTime.Parse(dateTime);
                Console.WriteLine("DateTimeSetup: pending {0:yyyy-MM-dd HH:mm}, ChangesMade = {1}", setup.DateTime, setup.ChangesMade);
                setup.SaveDateTimeSettings();
                // DateTime and ChangesMade are printed again after saving, so the output shows
                // what SaveDateTimeSettings left of the pending change.
                Console.WriteLine("SaveDateTimeSettings done, clock now read as {0:yyyy-MM-dd HH:mm}, ChangesMade = {1}", setup.DateTime, setup.ChangesMade);
            }
            // Returns 0 whatever the calls returned.
            return 0;
        }
    }
}
