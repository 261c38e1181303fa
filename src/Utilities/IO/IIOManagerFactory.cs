namespace Box.Utilities.IO
{
    // By using a factory and dynamic_casting we can avoid
    // implementing IIOManager interface in static tools maintained
    // by external people and instead proxy the needed functionality
    // via a factory created IOManager wrapper class

    public interface IIOManagerFactory
    {
        /// <summary>
        /// Implemented by wrappers around external static tools, so those tools need no interface
        /// of their own.
        /// </summary>
        IFileInfoWrapper CreateFileInfo(string filePath);
        string[] GetDirectoryFiles(string folderPath);
    }
}
