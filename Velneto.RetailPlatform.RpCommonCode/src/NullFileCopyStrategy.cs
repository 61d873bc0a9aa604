namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// The null file copy strategy does nothing.  It is provided for situations where no file copy strategy
    /// is desired.
    /// </summary>
    public class NullFileCopyStrategy : IFileCopyStrategy
    {
        /// <summary>
        /// The static constructor runs once per type, so this field holds the one and only instance
        /// before Instance is first read.
        /// </summary>
        private static readonly NullFileCopyStrategy mInstance;

        /// <summary>
        /// The private constructor stops callers from creating more instances, so every user shares
        /// Instance.
        /// </summary>
        private NullFileCopyStrategy() { }

        /// <summary>
        /// Initializes the static instance...
        /// </summary>
        static NullFileCopyStrategy()
        {
            mInstance = new NullFileCopyStrategy();
        }

        /// <summary>
        /// Obtain a reference to the Instance...
        /// </summary>
        public static NullFileCopyStrategy Instance
        {
            get
            {
                return mInstance;
            }
        }

        /// <summary>
        /// This method is used to make a copy of a file, using the specified prefix.
        /// </summary>
        /// <param name="originalFileName">
        /// The source filename that you want a copy of
        /// </param>
        /// <returns>
        /// null
        /// </returns>
        public string DoCopyOf(string originalFileName)
        {
            // A null prefix is passed through, but the result is null either way because the
            // two-argument overload never copies anything.
            return DoCopyOf(originalFileName, null);
        }
        
        /// <summary>
        /// This method is used to make a copy of a file, using the specified prefix.
        /// </summary>
        /// <param name="originalFileName">
        /// The source filename that you want a copy of
        /// </param>
        /// <param name="copiedFileNamePrefix">
        /// The new copied file prefix that you want to have added to the beginning of the source filename.  You may also 
        /// specify a path to the front of this to indicate the new location for the file.
        /// </param>
        /// <returns>
        /// null
        /// </returns>
        public string DoCopyOf(string originalFileName, string copiedFileNamePrefix)
        {
            // Both arguments are ignored and no file is read or written. Callers must accept a
            // null result as "no copy made".
            return null;
        }

        /// <summary>
        /// This method is used to make a copy of a file, using the specified prefix.
        /// </summary>
        /// <param name="originalFileName">
        /// The source filename that you want a copy of
        /// </param>
        /// <param name="copiedFileNamePrefix">
        /// The new copied file prefix that you want to have added to the beginning of the source filename.  You may also 
        /// specify a path to the front of this to indicate the new location for the file; if not specified, the file is
        /// copied with the same prefix as the original file.
        /// </param>
        /// <param name="associatedFileName">
        /// An name of an associated file to use in formulating the copied file's name.  If there is a pattern match between
        /// this associated file name and the original file name (created with a space after the first period separator),
        /// the copied file prefix will be extracted from this and the specified prefix will be removed and used to prepend the
        /// copied filename.
        /// </param>
        /// <param name="copiedAssociatedFileName">
        /// On exit, defines the new name of the associated file in case the caller wants to name the file first, and so needs the
        /// name of the other one.  Valid only if an assoiated file pattern was matched.
        /// </param>
        /// <returns>
        /// null
        /// </returns>
        public string DoCopyOf(string originalFileName, string copiedFileNamePrefix, string associatedFileName,
            out string copiedAssociatedFileName)
        {
            // The out parameter must be assigned before returning. It stays null because no
            // associated-file pattern is ever matched here.
            copiedAssociatedFileName = null;

            // Delegating keeps every overload returning the same null result.
            return DoCopyOf(originalFileName, copiedFileNamePrefix);
        }

        /// <summary>
        /// Load config is not supporterd
        /// </summary>
        public void LoadConfig() { }

        /// <summary>
        /// Load config is not supporterd
        /// </summary>
        /// <param name="rootKeyPath">The root key path</param>
        public void LoadConfig(string rootKeyPath) { }
    }
}
