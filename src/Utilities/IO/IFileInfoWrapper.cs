/*
 * Exposes a file's FileInfo together with its length in bytes as a 64-bit value.
 */
using System;
using System.IO;

namespace Box.Utilities.IO
{
    public interface IFileInfoWrapper
    {
        FileInfo FileInfo { get; }

        // for FileInfo
        Int64 Length { get; }
    }
}
