/*
 * Exercises a set of utility wrappers against real resources: the current user's registry hive,
 * the test assembly's configuration file, a scratch temp folder, IOException HResults, and JSON
 * handling through Newtonsoft's JObject. Each test creates what it reads and removes it in a
 * finally block, so a failed assertion leaves no registry key or folder behind and does not change
 * the culture seen by later tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Box.Utilities.Configuration;
using Box.Utilities.Interop;
using Box.Utilities.IO;
using Box.Utilities.Serialization;
using Box.Utilities.Util;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so writing here needs no elevated rights.
        /// </summary>
        private const string TestKey = @"Software\UtilitiesTests";

        // Job 5
        [Fact]
        public void RegistryUtilitiesWritesReadsListsAndDeletes()
        {
            RegistryUtilities registry = new RegistryUtilities();
            try
            {
                // The second write creates a nested "sub" key, so the listing calls below have one
                // child key to find.
                Assert.True(registry.SetValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Count", 42));
                Assert.True(registry.SetValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey + @"\sub", "Name", "text"));

                // The tuple overload and the separate-argument overload are both checked, with the
                // same hive, view and path.
                Assert.True(registry.GetValue(Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Count"), out int count));
                Assert.Equal(42, count);
                Assert.True(registry.GetValue(Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey + @"\sub", "Name"), out string name));
                Assert.Equal("text", name);

                // Listings cover only direct children of TestKey and use relative names: the
                // result is "sub" rather than the full path, and the value names do not include
                // "Name", which lives under "sub".
                Assert.True(registry.GetSubKeys(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, out IEnumerable<string> subKeys));
                Assert.Equal(new[] { "sub" }, subKeys);
                Assert.True(registry.GetValueNames(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, out IEnumerable<string> valueNames));
                Assert.Equal(new[] { "Count" }, valueNames);
                Assert.True(registry.RegistryKeyExists(Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey)));

                Assert.True(registry.DeleteValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Count"));
                // Once the value is gone, GetValue returns false and sets count to 0, and a second
                // DeleteValue also returns false.
                Assert.False(registry.GetValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Count", out count));
                Assert.Equal(0, count);
                Assert.False(registry.DeleteValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Count"));
            }
            finally
            {
                // The false argument stops DeleteSubKeyTree from throwing when the key was never
                // created.
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            }

            // After the whole tree is removed, every query returns false rather than throwing, and
            // the string out value is null.
            Assert.False(registry.RegistryKeyExists(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey));
            Assert.False(registry.GetValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Name", out string missing));
            Assert.Null(missing);
            Assert.False(registry.GetSubKeys(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, out _));
            Assert.False(registry.GetValueNames(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, out _));
            Assert.False(registry.DeleteValue(RegistryHive.CurrentUser, RegistryView.Registry64, TestKey, "Name"));
        }

        // Job 6
        [Fact]
        public void ConfigurationSectionIsReadFromAppConfig()
        {
            ConfigurationManagerWrapper wrapper = new ConfigurationManagerWrapper();

            // Expects the test assembly's configuration file to declare testSection with a server
            // entry.
            Hashtable section = wrapper.GetSection("testSection");

            Assert.Equal("localhost", section["server"]);
            // An undeclared section comes back as null rather than an empty table.
            Assert.Null(wrapper.GetSection("missingSection"));
        }

        // Jobs 9 and 10
        [Fact]
        public void FileChecksumAndFileListing()
        {
            // A GUID-named folder keeps parallel or repeated runs from colliding.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            try
            {
                string file = Path.Combine(folder, "a.txt");
                // Writing without a byte order mark keeps the file at exactly the three bytes of
                // "abc", which both the length check and the digest depend on.
                File.WriteAllText(file, "abc", new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");

                // The expected value is the lowercase hex SHA-1 of those three bytes.
                Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", new FileChecksumCalculator().ComputeFileSha1(file));

                IOManagerFactory factory = new IOManagerFactory();
                Assert.Equal(3, factory.CreateFileInfo(file).Length);
                // Only a.txt is expected, so the listing does not descend into "sub".
                Assert.Equal(new[] { file }, factory.GetDirectoryFiles(folder));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // Job 11
        [Fact]
        public void IOExceptionKindsFollowTheirHResult()
        {
            // Two separate error codes both count as a full disk.
            Assert.True(new IOException("full", SystemErrorCodes.ERROR_DISK_FULL).IsDiskFullError());
            Assert.True(new IOException("full", SystemErrorCodes.ERROR_HANDLE_DISK_FULL).IsDiskFullError());
            Assert.True(new IOException("aborted", SystemErrorCodes.ERROR_CONNECTION_ABORTED).IsConnectionAborted());
            Assert.True(new IOException("locked", SystemErrorCodes.ERROR_FILE_LOCKED).IsFileInUse());

            // An HResult that matches none of the checked codes makes all three predicates return
            // false.
            IOException other = new IOException("other", -2147024893);
            Assert.False(other.IsDiskFullError() || other.IsConnectionAborted() || other.IsFileInUse());
        }

        // Job 13
        [Fact]
        public void FastJsonConverterFlattensValuesAndArrays()
        {
            // Every value is flattened to a string.
            JObject result = FastJsonConverter.Deserialize("{\"name\":\"a\",\"count\":3,\"flag\":true,\"list\":[\"x\",\"y\",1],\"empty\":[]}");

            Assert.Equal("a", (string)result["name"]);
            Assert.Equal("3", (string)result["count"]);
            // A boolean comes back in .NET's capitalized form, not as JSON's lowercase true.
            Assert.Equal("True", (string)result["flag"]);
            // Array items are joined with commas, and an empty array becomes an empty string.
            Assert.Equal("x,y,1", (string)result["list"]);
            Assert.Equal("", (string)result["empty"]);

            // Dates and decimals keep their JSON text on a culture with other formats.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Under de-DE, 1.5 would print as "1,5" and the date would be re-rendered, so this
                // checks that the original JSON text is kept.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                result = FastJsonConverter.Deserialize("{\"when\":\"2026-12-14T10:00:00Z\",\"list\":[1.5,2]}");
            }
            finally
            {
                // Restores the culture even if Deserialize throws.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal("2026-12-14T10:00:00Z", (string)result["when"]);
            Assert.Equal("1.5,2", (string)result["list"]);
        }

        // Job 14
        [Fact]
        public void ObfuscateMasksListedTokensOnly()
        {
            JObject original = JObject.Parse("{\"access_token\":\"abcdefgh\",\"auth_code\":\"abcd\",\"user\":\"longusername\"}");

            JObject masked = JObject.Parse(SecurityUtils.Obfuscate(original));

            // The eight-character token keeps its last four characters behind four asterisks,
            // while the four-character auth_code and the unlisted user field come back unchanged.
            Assert.Equal("****efgh", (string)masked["access_token"]);
            Assert.Equal("abcd", (string)masked["auth_code"]);
            Assert.Equal("longusername", (string)masked["user"]);
            // The input JObject is not modified, and the string overload gives the same masking.
            Assert.Equal("abcdefgh", (string)original["access_token"]);
            Assert.Equal("****efgh", (string)JObject.Parse(SecurityUtils.Obfuscate(original.ToString()))["access_token"]);
            // Text that is not JSON is returned unchanged rather than throwing.
            Assert.Equal("not json", SecurityUtils.Obfuscate("not json"));
        }
    }
}
