/*
 * Creates FileInfoWrapper instances and lists paths of the files directly in a folder, without
 * descending into subfolders.
 */
using System.IO;

namespace Box.Utilities.IO
{
    public class IOManagerFactory : IIOManagerFactory
    {
        public IFileInfoWrapper CreateFileInfo(string filePath)
        {
            return new FileInfoWrapper(filePath);
        }

        public string[] GetDirectoryFiles(string folderPath)
        {
            return Directory.GetFiles(folderPath);
        }
    }
}
