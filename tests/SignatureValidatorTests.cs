/*
 * Builds a short-lived code-signing setup with openssl and osslsigncode, signs copies of the built
 * assemblies into a temporary app folder, and asks SignatureValidator about that folder. A test
 * root sits in the current user's root store only for the test and is removed in finally, along
 * with the folder. Each negative case changes one thing from the passing layout: an extra file, a
 * missing required file, the wrong publisher, or a chain that does not reach the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Box.Utilities.Util;
using Xunit;

namespace Tests
{
    public class SignatureValidatorTests
    {
        /// <summary>
        /// Signed copies of Bgp.dll are placed under these names. Removing one of them makes
        /// validation fail, as the test shows.
        /// </summary>
        private static readonly string[] RequiredFiles =
        {
            "Box.LocalComServer.Environment.dll",
            "Box.Edit.Environment.dll",
            "Box.Edit.Services.dll"
        };

        /// <summary>
        /// A non-zero exit code fails the test, with the tool's combined output in the message.
        /// </summary>
        private static string Run(string fileName, string arguments, string folder)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{fileName} {arguments}: {output}");
                return output;
            }
        }

        /// <summary>
        /// Runs the validator in a process of its own that loads the Utilities assembly from the
        /// folder under test, so that this folder is the one it checks.
        /// </summary>
        private static bool ValidateSignatures(string app)
        {
            // The csharp tool evaluates one expression that prints the validator's bool, which is
            // parsed back. The app folder is the working directory.
            string output = Run("csharp", $"-r:\"{Path.Combine(app, "Utilities.dll")}\" -e \"System.Console.Write(new {typeof(SignatureValidator).FullName}().ValidateSignatures());\"", app);
            return bool.Parse(output.Trim());
        }

        /// <summary>
        /// Issues a one-day codeSigning certificate. By default the test root signs it, and an
        /// empty issuer makes it self-signed.
        /// </summary>
        private static void MakeSigner(string name, string commonName, string folder, string issuer = "-CA root.pem -CAkey root.key")
        {
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj \"/CN={commonName}\" {issuer} " +
                $"-addext extendedKeyUsage=codeSigning -keyout {name}.key -out {name}.pem", folder);
        }

        /// <summary>
        /// Signs into a separate file and then replaces the original, so file ends up as the signed
        /// copy.
        /// </summary>
        private static void Sign(string file, string signer, string folder)
        {
            Run("osslsigncode", $"sign -certs {signer}.pem -key {signer}.key -in \"{file}\" -out \"{file}.signed\"", folder);
            File.Delete(file);
            File.Move(file + ".signed", file);
        }

        // Job 15
        [Fact]
        public void EveryFileMustBeSignedByThePublisher()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string app = Path.Combine(folder, "app");
            Directory.CreateDirectory(app);
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2 root = null;
            try
            {
                // The root is marked as a CA allowed to sign certificates, which chain building
                // requires of an issuer.
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj \"/CN=Test Root\" -addext basicConstraints=critical,CA:TRUE " +
                    "-addext keyUsage=critical,keyCertSign -keyout root.key -out root.pem", folder);
                MakeSigner("signer", "Example Corp", folder);
                MakeSigner("other", "Other Corp", folder);
                // Right publisher name, but its issuer is not in any trusted store.
                MakeSigner("untrusted", "Example Corp", folder, string.Empty);
                root = new X509Certificate2(Path.Combine(folder, "root.pem"));
                store.Add(root);

                // The test's build folder, where the compiled Utilities.dll and Bgp.dll lie.
                string output = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string file in new[] { "Utilities.dll", "Bgp.dll" })
                {
                    File.Copy(Path.Combine(output, file), Path.Combine(app, file));
                    Sign(Path.Combine(app, file), "signer", folder);
                }
                foreach (string file in RequiredFiles)
                {
                    // These are copied after signing, so each required file carries the
                    // publisher's signature.
                    File.Copy(Path.Combine(app, "Bgp.dll"), Path.Combine(app, file));
                }

                Assert.True(ValidateSignatures(app));

                // One unsigned extra file is enough to fail the folder.
                string extra = Path.Combine(app, "Extra.dll");
                File.Copy(Path.Combine(output, "Bgp.dll"), extra);
                Assert.False(ValidateSignatures(app));
                File.Delete(extra);

                string required = Path.Combine(app, RequiredFiles[0]);
                // Moved rather than deleted, so it can be restored for the later cases.
                File.Move(required, extra);
                Assert.False(ValidateSignatures(app));
                File.Move(extra, required);

                // An unsigned copy is signed by Other Corp here and by the untrusted signer below,
                // testing the name rule and the chain rule one at a time.
                File.Copy(Path.Combine(output, "Bgp.dll"), required, true);
                Sign(required, "other", folder);
                Assert.False(ValidateSignatures(app));

                File.Copy(Path.Combine(output, "Bgp.dll"), required, true);
                Sign(required, "untrusted", folder);
                Assert.False(ValidateSignatures(app));
            }
            finally
            {
                // root stays null if setup failed before it was added. Removing it leaves the
                // user's store as it was.
                if (root != null)
                {
                    store.Remove(root);
                }
                store.Close();
                Directory.Delete(folder, true);
            }
        }
    }
}
