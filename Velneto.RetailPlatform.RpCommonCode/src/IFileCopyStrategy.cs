namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Makes copies of files under names the strategy chooses; see NullFileCopyStrategy.
    /// </summary>
    public interface IFileCopyStrategy
    {
        string DoCopyOf(string originalFileName);
        string DoCopyOf(string originalFileName, string copiedFileNamePrefix);
        string DoCopyOf(string originalFileName, string copiedFileNamePrefix, string associatedFileName,
            out string copiedAssociatedFileName);
        void LoadConfig();
        void LoadConfig(string rootKeyPath);
    }
}
