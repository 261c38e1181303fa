/*
 * Computes a file's SHA-1 digest as lowercase hex; the virtual instance method just forwards to
 * the static one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Box.Utilities.IO
{
    public class FileChecksumCalculator
    {
        public static string ComputeSHA1(string path)
        {
            var builder = new StringBuilder();
            // FileShare.ReadWrite lets the file be hashed while other handles have it open for
            // reading or writing.
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var hash = new SHA1CryptoServiceProvider())
                {
                    var digest = hash.ComputeHash(stream);
                    for (var i = 0; i < digest.Length; i++)
                    {
                        // Each byte becomes two lowercase hex digits, so the 20-byte SHA-1 digest
                        // yields a 40-character string.
                        builder.Append(digest[i].ToString("x2"));
                    }
                }
            
            return builder.ToString();
        }

        public virtual string ComputeFileSha1(string path)
        {
            return ComputeSHA1(path);
        }
    }
}
