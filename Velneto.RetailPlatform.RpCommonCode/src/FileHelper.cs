using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Velneto.RetailPlatform.Logging;
using Velneto.RetailPlatform.Config;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// RP implementation of platform FileHelper object.
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// Makes a single file writable (doesn't affect any other files, including directories).
        /// </summary>
        /// <param name="path">Path to file (not directory).</param>
        /// <param name="log">Logging object</param>
        /// <returns>False if an error is encountered and the file may be in an indeterminate
        /// state, true on success.</returns>
        public static bool MakeFileWritable(string path, LoggingHelper log)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(path, attributes ^ FileAttributes.ReadOnly);
                }
            }
            catch (Exception e)
            {
                string exceptionString = e.ToString();
                // Capacity is a sizing hint only; 80 covers the fixed message text.
                int capacity = path.Length + exceptionString.Length + 80;
                StringBuilder errorBuilder = new StringBuilder(capacity);
                errorBuilder.Append("Exception caught while making sure file \"");
                errorBuilder.Append(path);
                errorBuilder.Append("\" is writable: ");
                errorBuilder.Append(exceptionString);
                if (log != null)
                {
                    log.LogWarn(errorBuilder.ToString());
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recursively call FileHelper.MakeFileWritable on each file in 
        /// a given directory and its subdirectories.
        /// Updated to use new FileHelper class.
        /// </summary>
        /// <param name="path">Path to the directory in which to make files writable.</param>
        /// <param name="log">LoggingHelper object</param>
        /// <returns>True if all files are made writable.</returns>
        public static bool MakeAllFilesWritable(string path, LoggingHelper log)
        {
            bool allFilesMadeWritable = true;
            string[] files = null;
            try
            {
                files = Directory.GetFiles(path);
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWarn("Exception when calling Directory.GetFiles(\"{0}\"): {1}", path ?? "null", e.ToString());
                }
                allFilesMadeWritable = false;
            }
            if (files != null)
            {
                for (int i = 0; i < files.Length; ++i)
                {
                    if (!MakeFileWritable(files[i], log))
                    {
                        allFilesMadeWritable = false;
                    }
                }
            }
            string[] directories = null;
            try
            {
                directories = Directory.GetDirectories(path);
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWarn("Exception when calling Directory.GetDirectories(\"{0}\"): {1}", path ?? "null", e.ToString());
                }
                allFilesMadeWritable = false;
            }
            if (directories != null)
            {
                for (int i = 0; i < directories.Length; ++i)
                {
                    if (!MakeAllFilesWritable(directories[i], log))
                    {
                        allFilesMadeWritable = false;
                    }
                }
            }
            return allFilesMadeWritable;
        }

        /// <summary>
        /// Deletes a directory, first making all files in it or a sub-directory
        /// read-write.  Tolerant of non-existent files.
        /// </summary>
        /// <returns>True if all the files were deleted or if there were no files at
        /// the given path.  False if one or more files cannot be deleted or if the
        /// path cannot be accessed.  Even if false is returned the directory may still
        /// be deleted.</returns>
        public static bool DeleteDirectory(string path, LoggingHelper log)
        {
            // Read-only files make the recursive delete fail, so attributes are cleared first even
            // though that result may still be false.
            bool allFilesMadeWritable = MakeAllFilesWritable(path, log);

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogWarn("Exception when calling System.IO.Directory.Delete(\"{0}\", true): {1}",
                                path ?? "null", e.ToString());
                allFilesMadeWritable = false; // Failed
            }
            return allFilesMadeWritable;
        }

        /// <summary>
        /// Deletes all files in a directory, but not the directory itself.  Tolerant empty
        /// directories.
        /// </summary>
        /// <returns>True if all the files were deleted.  False if one or more files cannot
        /// be deleted or if the path cannot be accessed.  Even if false is returned some files
        /// may have been deleted.</returns>
        public static bool DeleteAllFiles(string path, LoggingHelper log)
        {
            if (path == null)
                throw new System.ArgumentNullException("Null pathname passed to FileHelper.DeleteAllFiles.");

            bool allFilesMadeWritable = MakeAllFilesWritable(path, log);

            // Get all files in the directory and its sub-directories.
            string[] files;
            try
            {
                files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogWarn("An exception occurred when calling Directory.GetFiles(\"{0}\"): {1}.",
                                path, e.ToString());
                return false;
            }
            int fileIndex = 0;
            try
            {
                // The first failing delete stops the loop; fileIndex still points at that file for
                // the log message.
                foreach (string file in files)
                {
                    File.Delete(file);
                    fileIndex++;
                }
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogWarn("An exception occurred when calling File.Delete(\"{0}\"): {1}.",
                                files[fileIndex] ?? "null", e.ToString());
                allFilesMadeWritable = false;
            }
            return allFilesMadeWritable;
        }

        /// <summary>
        /// Deletes a single file.  Tolerant of a non-existent file at the specified location.
        /// </summary>
        /// <returns>True if the file was deleted or if there was no file at the specified
        /// location (but not if the delete failed because the file is read-only.)</returns>
        public static bool DeleteFile(string path, LoggingHelper log)
        {
            bool fileDeleted = true;
            // A null path or a missing file counts as success.
            if (path != null && File.Exists(path))
            {
                // The result is ignored; a failure here surfaces as the delete exception below.
                MakeFileWritable(path, log);
                try
                {
                    File.Delete(path);

                }
                catch (Exception e)
                {
                    if (log != null)
                        log.LogErr("Exception when deleting file \"{0}\": {1}", path, e);
                    fileDeleted = false;
                }
            }
            return fileDeleted;
        }

        /// <summary>
        /// Writes data from one file to another.
        /// </summary>
        /// <param name="originalFilename">Full path and filename of original file.</param>
        /// <param name="newFilename">Full path and filename of new file.</param>
        /// <returns>This method returns null on success and a non-empty error message
        /// string if there was a problem.</returns>
        public string WriteData(string originalFilename, string newFilename, LoggingHelper log)
        {
            // If there is already a file at the destination path, try to make sure
            // it's writable (so the copy isn't denied because of read-only file
            // attributes).
            if (File.Exists(newFilename))
                FileHelper.MakeFileWritable(newFilename, log);

            try
            {
                File.Copy(originalFilename, newFilename, true);
            }
            catch (Exception copyException)
            {
                string exceptionString = copyException.ToString();
                int capacity = originalFilename.Length + newFilename.Length + exceptionString.Length + 80;
                StringBuilder errorBuilder = new StringBuilder(capacity);
                errorBuilder.Append("System.IO.File.Copy(\"");
                errorBuilder.Append(originalFilename);
                errorBuilder.Append("\", \"");
                errorBuilder.Append(newFilename);
                errorBuilder.Append("\", true) failed: ");
                errorBuilder.Append(exceptionString);
                if (log != null)
                    log.LogErr(errorBuilder.ToString());
                return errorBuilder.ToString();
            }

            return null;
        }

        /// <summary>
        /// Create a filename that is highly unlikely to already exist.
        /// </summary>
        /// <param name="path">Full path to where file will be used.</param>
        /// <param name="suffix">Suffix for guid.</param>
        /// <param name="ext">File extension.</param>
        /// <returns></returns>
        public static string CreateUniqueFilename(string path, string suffix, string ext)
        {
            // Start with path.
            string filename = "";
            if (!string.IsNullOrEmpty(path))
            {
                filename += path;
                // Only adds a backslash when the path ends in neither separator, so "C:\dir" and
                // "C:\dir\" give the same prefix.
                if (!path.EndsWith("\\") && !path.EndsWith("/"))
                    // Append delimiter.
                    filename += "\\";
            }

            // Append guid.
            filename += Guid.NewGuid().ToString();

            // Append suffix if available.
            if (!string.IsNullOrEmpty(suffix))
            {
                filename += "_" + suffix;
            }

            // Append extension.
            if (!string.IsNullOrEmpty(ext))
            {
                // Accepts the extension with or without its dot: "jpg" and ".jpg" both give
                // ".jpg".
                if (!ext.StartsWith("."))
                {
                    filename += ".";
                }
                filename += ext;
            }

            return filename;
        }

        public static void CopyDirectory(string sourcePath, string destinationPath, LoggingHelper log)
        {
            CopyDirectory(sourcePath, destinationPath, false, true, log);
        }

        /// <summary>
        /// Walks the tree breadth first with a work list rather than recursion; every failure is
        /// logged and rethrown.
        /// </summary>
        public static void CopyDirectory(string sourcePath, string destinationPath, bool bPreExistingMakeFilesOverwritable, bool bOverwritePreExistingFiles, LoggingHelper log)
        {
            try
            {
                // Both roots end in a backslash so the Replace below swaps whole directory
                // prefixes.
                if (!sourcePath.EndsWith("\\"))
                    sourcePath += "\\";
                if (!destinationPath.EndsWith("\\"))
                    destinationPath += "\\";

                List<string> subdirectories = new List<string>();
                subdirectories.Add(sourcePath);

                while (subdirectories.Count > 0)
                {
                    string currentDirectory = subdirectories[0];
                    subdirectories.RemoveAt(0);
                    DirectoryInfo di = new DirectoryInfo(currentDirectory);

                    // Create the directory in the destination path if it doesn't already exist.
                    string modifiedPath = currentDirectory.Replace(sourcePath, destinationPath);
                    DirectoryInfo modifiedDirectory = new DirectoryInfo(modifiedPath);

                    // Retry once when the network is unavailable on the first try.
                    for (int retries = 1; ; retries--)
                    {
                        try
                        {
                            if (!modifiedDirectory.Exists)
                            {
                                modifiedDirectory.Create();
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            // If this is the last retry make the exception fatal.
                            if (retries == 0)
                                throw e;
                            // If this is the first retry log the unexpected exceptionally long delay.
                            if (log != null && retries == 1)
                                log.LogWarn("Will retry the directory creation one final time due to exception of type " +
                                    e.GetType().Name + " caught creating " + destinationPath + ":" + e.ToString());
                        }
                    }

                    // Get the files in the directory.
                    var files = di.GetFiles();

                    // Copy them to the new directory.
                    foreach (System.IO.FileInfo fi in files)
                    {
                        var newFile = System.IO.Path.Combine(modifiedDirectory.FullName, fi.Name);

                        // Again retry once when the network is unavailable on the first try.
                        for (int retries = 1; ; retries--)
                        {
                            try
                            {
                                // With overwriting off, existing destination files are left as
                                // they are and only new ones are copied.
                                if (bOverwritePreExistingFiles)
                                {
                                    if (bPreExistingMakeFilesOverwritable && File.Exists(newFile))
                                        MakeFileWritable(newFile, log);
                                    fi.CopyTo(newFile, true);
                                }
                                else
                                {
                                    if (!File.Exists(newFile))
                                        fi.CopyTo(newFile, false);
                                }
                                break;
                            }
                            catch (Exception e)
                            {
                                // If this is the last retry make the exception fatal.
                                if (retries == 0)
                                    throw e;
                                // If this is the first retry log the unexpected exceptionally long delay.
                                if (log != null && retries == 1)
                                    log.LogWarn("Will retry the file copy one final time due to exception of type " +
                                        e.GetType().Name + " caught copying " + sourcePath + " to " + destinationPath +
                                        ":" + e.ToString());
                            }
                        }
                    }

                    // Get the sub-directories.
                    var subDirectories = Directory.GetDirectories(currentDirectory);
                    // Add the directories to the list of subdirectories to be searched.
                    if (subDirectories != null)
                    {
                        foreach (var subDirectory in subDirectories)
                            subdirectories.Add(subDirectory);
                    }
                }

            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogErr("Exception of type " + e.GetType().Name + " caught copying " + sourcePath + " to " +
                        destinationPath + ":" + e.ToString());
                throw e;
            }

        }

        public static string GetFilePath(string URI)
        {
            if (string.IsNullOrEmpty(URI)) return null;
            // A path starting with a backslash, including a UNC path, is returned as given without
            // parsing.
            if (URI[0] == '\\')
                return URI;
            try
            {
                Uri uri = new Uri(URI);
                if (uri.Scheme.ToLower() == "file")
                {
                    return uri.LocalPath;
                }
                // Else - not a file
            }
            catch (Exception)
            {
                // A string that is not a valid absolute URI, such as a plain relative path, is
                // passed back unchanged; a valid non-file URI gives null.
                return URI;
            }
            return null;
        }

        ///<summary>
        /// Obtains what the MIME type is associated with this file
        /// based on extension.
        ///</summary>
        ///<param name="path">Full path to the file.</param>
        ///<param name="log">LoggingHelper object</param>
        ///<returns>null if not found or exception.</returns>
        public static string GetMimeType(string path, LoggingHelper log)
        {
            try
            {
                string extension = Path.GetExtension(path);
                // The extension is lowercased so lookup is case-insensitive; a path with no
                // extension looks up an empty key.
                return Cfg.GetString("MimeTypes", extension.ToLower(), null);
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogErr("Exception in GetMineType file \"{0}\": {1}", path, e);
            }
            return null;
        }

        ///<summary>
        /// Obtains what the file extension is associated with this
        /// MIME type.
        ///</summary>
        ///<param name="mimeType">Full MIME type string to search for file extension.</param>
        ///<param name="log">LoggingHelper object</param>
        ///<returns>null if not found or exception.</returns>
        public static string GetFileExt(string mimeType, LoggingHelper log)
        {
            try
            {
                return Cfg.GetString("MimeTypes\\mimetype_to_extension", mimeType);
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogErr("Exception in GetFileExt mimetype \"{0}\": {1}", mimeType, e);
            }
            return null;
        }

        ///<summary>
        /// Returns the full path of the given path, resolving a relative path against
        /// the given folder (or the current directory if no folder is given).
        ///</summary>
        ///<param name="path">Path to qualify.</param>
        ///<param name="relativeToFolder">Folder that relative paths are based on.</param>
        ///<returns>The qualified path.</returns>
        public static string QualifyPath(string path, string relativeToFolder)
        {
            if (string.IsNullOrEmpty(relativeToFolder))
                relativeToFolder = Environment.CurrentDirectory;
            if (string.IsNullOrEmpty(path))
                return Path.GetFullPath(relativeToFolder);

            // UNC paths and paths with a drive are already complete.
            if (Path.IsPathRooted(path))
            {
                // Rooted paths that are UNC or carry a drive are complete; a path starting with a
                // single separator falls through and takes the folder's drive.
                if (path.StartsWith("\\\\") || path[0] != Path.DirectorySeparatorChar)
                    return Path.GetFullPath(path);
            }

            relativeToFolder = Path.GetFullPath(relativeToFolder);

            // Path rooted on the drive of the folder.
            if (path[0] == Path.DirectorySeparatorChar)
            {
                // Example: path "\data" with folder "D:\work" gives "D:\data".
                string root = Path.GetPathRoot(relativeToFolder);
                if (root[root.Length - 1] == Path.DirectorySeparatorChar)
                    return root + path.Substring(1);
                return root + path;
            }

            if (relativeToFolder[relativeToFolder.Length - 1] == Path.DirectorySeparatorChar)
                return relativeToFolder + path;
            return relativeToFolder + Path.DirectorySeparatorChar + path;
        }
    }
}
