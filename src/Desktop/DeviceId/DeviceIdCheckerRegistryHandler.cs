/*
 * Reads, writes and deletes string values under a registry subkey, in either the machine hive or
 * the current user's hive, always through the 64-bit registry view. Reads report a missing subkey,
 * a non-string value kind or a null value as RegistryFailure. Writes create the subkey path when
 * it is absent. Delete removes the user's subkey tree.
 */
using System;
using Microsoft.Win32;

namespace Box.Desktop.DeviceId
{
    public class DeviceIdCheckerRegistryHandler
    {
        // thrown on any failure reading/writing from the registry
        public class RegistryFailure : Exception
        {
            /// <summary>
            /// The reason is kept in its own field. The constructor does not pass it to the base
            /// Exception, so log Reason rather than Message.
            /// </summary>
            public readonly string Reason;

            public RegistryFailure(string reason)
            {
                Reason = reason;
            }
        }

        /// <summary>
        /// Virtual, so a derived handler can replace registry access for every operation.
        /// </summary>
        public virtual string ReadHKLMRegistryString(string registryKey, string valueName)
        {
            // Only a null key name is rejected here.
            if (registryKey == null)
            {
                throw new RegistryFailure("Empty registry key specified");
            }

            // check HKLM
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // OpenSubKey opens read-only and returns null when the path does not exist. That
                // case is turned into a RegistryFailure below.
                using (RegistryKey subKey = key.OpenSubKey(registryKey))
                {
                    if (subKey == null)
                    {
                        throw new RegistryFailure($"Registry key \"{registryKey}\" not found.");
                    }

                    // The kind is checked before reading, so a DWORD or binary value under the
                    // same name is rejected instead of being turned into text. ExpandString and
                    // MultiString values also fail this check. A missing value name makes
                    // GetValueKind throw an exception that is not a RegistryFailure.
                    RegistryValueKind type = subKey.GetValueKind(valueName);
                    if (type != RegistryValueKind.String)
                    {
                        throw new RegistryFailure($"Registry value kind for \"{valueName}\" is {type} instead of string.");
                    }

                    object o = subKey.GetValue(valueName);
                    if (o == null)
                    {
                        throw new RegistryFailure($"Registry value \"{valueName}\" is null.");
                    }

                    return o.ToString();
                }
            }
        }

        /// <summary>
        /// Same checks as the machine read, made against the current user's hive.
        /// </summary>
        public virtual string ReadHKCURegistryString(string registryKey, string valueName)
        {
            if (registryKey == null)
            {
                throw new RegistryFailure("Empty registry key specified");
            }

            // check HKCU
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey subKey = key.OpenSubKey(registryKey))
                {
                    if (subKey == null)
                    {
                        throw new RegistryFailure($"Registry key \"{registryKey}\" not found.");
                    }

                    RegistryValueKind type = subKey.GetValueKind(valueName);
                    if (type != RegistryValueKind.String)
                    {
                        throw new RegistryFailure($"Registry value kind for \"{valueName}\" is {type} instead of string.");
                    }

                    object o = subKey.GetValue(valueName);
                    if (o == null)
                    {
                        throw new RegistryFailure($"Registry value \"{valueName}\" is null.");
                    }

                    return o.ToString();
                }
            }
        }

        /// <summary>
        /// Here subKeyName is the key path and keyName is the value name. CreateSubKey opens the
        /// path for writing and creates any missing levels, so the first save needs no setup. A
        /// string stored this way has the String kind that the reads require.
        /// </summary>
        public virtual void SetHKLMRegistryString(string value, string subKeyName, string keyName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey key = baseKey.CreateSubKey(subKeyName))
                {
                    key.SetValue(keyName, value);
                } 
            }
        }

        public virtual void SetHKCURegistryString(string value, string subKeyName, string keyName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey key = baseKey.CreateSubKey(subKeyName))
                {
                    key.SetValue(keyName, value);
                }
            }
        }

        /// <summary>
        /// Passing false makes deleting an absent key a no-op. Every value and child key under the
        /// path is removed.
        /// </summary>
        public virtual void DeleteHKCURegistry(string subKeyName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                baseKey.DeleteSubKeyTree(subKeyName, false);
            }
        }
    }
}
