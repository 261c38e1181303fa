/*
 * Wraps a FileInfo built from a path; Length forwards to FileInfo.Length, which throws
 * FileNotFoundException when the file does not exist.
 */
using System.IO;

namespace Box.Utilities.IO
{
    public class FileInfoWrapper : IFileInfoWrapper
    {
        public FileInfoWrapper(string filePath)
        {
            FileInfo = new FileInfo(filePath);
        }

        public FileInfo FileInfo { get; }

        public long Length { get { return FileInfo.Length; } }
    }
}
