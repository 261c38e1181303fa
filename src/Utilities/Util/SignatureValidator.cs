using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Bgp;
using Box.Utilities.Certificates;

namespace Box.Utilities.Util
{
    /// <summary>
    /// This class is used to validate the signatures of all the .dll and .exe assemblies in the directory
    /// of the executing assembly and its subdirectories
    /// </summary>
    public class SignatureValidator
    {
        /// <summary>
        /// Returns true only when every .dll and .exe under this assembly's folder, subfolders
        /// included, passes CheckSignature, and each of the three required files was seen at least
        /// once.
        /// </summary>
        public bool ValidateSignatures()
        {
            var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Every file is listed, and the extension check below narrows the set to dll and exe.
            var files = Directory.GetFiles(currentDirectory,"*.*",SearchOption.AllDirectories);
            var signatureIsValid = true;

            //Dictionary to track if we have found these assemblies signatures
            var filesRequiringSignature = new Dictionary<string, bool>()
            {
                {"Box.LocalComServer.Environment.dll", false },
                {"Box.Edit.Environment.dll", false },
                {"Box.Edit.Services.dll", false }
            };

            // The loop does not stop at the first failure, so every unsigned file gets logged.
            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                var fileName = Path.GetFileName(file);
                if (extension.Equals(".dll", StringComparison.InvariantCultureIgnoreCase) ||
                    extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logging.Debug("Checking signature of " + file);
                    //Check if the current file is one of the files requiring a signature, if it is, we mark it as found, but
                    //only if we haven't previously found that one
                    foreach (var item in filesRequiringSignature)
                    {
                        // The name must match exactly, case included. Copies of a required file in
                        // other subfolders are still signature-checked.
                        if (!item.Value && fileName == item.Key)
                        {
                            filesRequiringSignature[item.Key] = true;
                            // Writing to the dictionary invalidates its enumerator, so the loop
                            // has to stop right after the write.
                            break;
                        }
                    }
                    //We verify the signature of the file
                    if (!CertificateUtils.CheckSignature(file))
                    {
                        Logging.Error("The file " + file + " is not signed by Example Corp");
                        signatureIsValid = false;                        
                    }
                    else
                    {
                        Logging.Debug("Signature OK for " + file);
                    }
                }
            }
            //Verify if we have found the files
            bool foundRequiredFiles = true;
            foreach (var item in filesRequiringSignature)
            {
                foundRequiredFiles &= item.Value;
            }
            return signatureIsValid && foundRequiredFiles;
        }
    }
}
