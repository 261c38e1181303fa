/*
 * Reads, writes and deletes registry values under a chosen hive and view, opening the base key and
 * subkey afresh on each call and disposing both. Typed getters and setters funnel into a private
 * object-based GetValue and SetValue. Results come back as a bool flag with out parameters, where
 * false means the key or value was not found or the write failed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Box.Utilities.Util
{
    public class RegistryUtilities
    {
        /// <summary>
        /// Tuple order is hive, view, subkey path, value name; the string and setter Tuple
        /// overloads use the same order.
        /// </summary>
        public virtual bool GetValue(Tuple<RegistryHive, RegistryView, string, string> path, out int value)
        {
            return GetValue(path.Item1, path.Item2, path.Item3, path.Item4, out value);
        }

        public bool GetValue(RegistryHive registryHive,
            RegistryView registryView,
            string registryLocation,
            string valueName,
            out int result)
        {
            // Stays 0 when the key or value is missing, so callers must check the returned flag
            // rather than the number.
            result = 0;
            object resultObject = null;

            bool found = GetValue(registryHive, registryView, registryLocation, valueName, out resultObject);
            if (found)
            {
                // Convert.ToInt32 takes a DWORD as is and parses numeric text, so a string "42"
                // yields 42; non-numeric text, a QWORD beyond int range or binary data throws,
                // uncaught here.
                result = Convert.ToInt32(resultObject);
            }
            return found;
        }

        public virtual bool GetValue(Tuple<RegistryHive, RegistryView, string, string> path, out string value)
        {
            return GetValue(path.Item1, path.Item2, path.Item3, path.Item4, out value);
        }

        public bool GetValue(RegistryHive registryHive,
            RegistryView registryView,
            string registryLocation,
            string valueName,
            out string result)
        {
            result = null;
            object resultObject = null;

            bool found = GetValue(registryHive, registryView, registryLocation, valueName, out resultObject);
            if (found)
            {
                // Non-string data is formatted by Convert.ToString, so a DWORD of 5 comes back as
                // "5".
                result = Convert.ToString(resultObject);
            }
            return found;
        }

        /// <summary>
        /// Only integers have a Tuple setter, and they are written as a DWORD.
        /// </summary>
        public bool SetValue(Tuple<RegistryHive, RegistryView, string, string> path, int value)
        {
            return SetValue(path.Item1, path.Item2, path.Item3, path.Item4, value);
        }

        public bool SetValue(RegistryHive registryHive, RegistryView registryView, string registryLocation, string registryValueName, int value)
        {
            return SetValue(registryHive, registryView, registryLocation, registryValueName, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Strings are stored as REG_SZ, so a later integer read succeeds only if the text is
        /// numeric.
        /// </summary>
        public bool SetValue(RegistryHive registryHive, RegistryView registryView, string registryLocation, string registryValueName, string value)
        {
            return SetValue(registryHive, registryView, registryLocation, registryValueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Lists only the immediate subkeys; an existing key without children gives true and an
        /// empty sequence, a missing key gives false and null.
        /// </summary>
        public bool GetSubKeys(RegistryHive registryHive,
            RegistryView registryView,
            string registryLocation,
            out IEnumerable<string> result)
        {
            result = null;

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey key = baseKey.OpenSubKey(registryLocation))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    result = key.GetSubKeyNames();
                }
            }

            return true;
        }

        /// <summary>
        /// Same contract as GetSubKeys but for value names; a default value that is set appears as
        /// an empty name.
        /// </summary>
        public virtual bool GetValueNames(RegistryHive registryHive,
            RegistryView registryView,
            string registryLocation,
            out IEnumerable<string> result)
        {
            result = null;

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey key = baseKey.OpenSubKey(registryLocation))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    result = key.GetValueNames();
                }
            }

            return true;
        }

        public bool DeleteValue(RegistryHive registryHive, RegistryView registryView, string registryLocation, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                // Opened writable because deleting needs write access; an error while opening
                // happens outside the try below and propagates.
                using (RegistryKey key = baseKey.OpenSubKey(registryLocation, true))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    try
                    {
                        key.DeleteValue(valueName);
                    }
                    catch (Exception)
                    {
                        // A value name that does not exist makes DeleteValue throw, which is
                        // turned into false here.
                        return false;
                    }
                }
            }
            
            return true;
        }

        public bool RegistryKeyExists(Tuple<RegistryHive, RegistryView, string> key)
        {
            return RegistryKeyExists(key.Item1, key.Item2, key.Item3);
        }

        /// <summary>
        /// Opens read-only and disposes at once; only whether the path exists is reported.
        /// </summary>
        public bool RegistryKeyExists(RegistryHive registryHive, RegistryView registryView, string registryLocation)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey key = baseKey.OpenSubKey(registryLocation))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Shared by both typed getters; returns false when the subkey is absent or when
        /// RegistryKey.GetValue gives null for a missing value name.
        /// </summary>
        private bool GetValue(RegistryHive registryHive,
            RegistryView registryView,
            string registryLocation,
            string valueName,
            out object result)
        {
            result = null;

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey key = baseKey.OpenSubKey(registryLocation))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    var resultObject = key.GetValue(valueName);
                    if (resultObject == null)
                    {
                        return false;
                    }
                    result = resultObject;
                    return true;
                }
            }
        }

        private bool SetValue(RegistryHive registryHive, RegistryView registryView, string registryLocation, string registryValueName, object value, RegistryValueKind registryValueKind)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(registryLocation, true))
                    {
                        if (key == null)
                        {
                            using (RegistryKey createdBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
                            {
                                // CreateSubKey builds every missing key along the path, so a
                                // nested location works even when only its top key exists.
                                using (RegistryKey createdKey = createdBaseKey.CreateSubKey(registryLocation))
                                {
                                    createdKey.SetValue(registryValueName, value, registryValueKind);
                                }
                            }
                            // Returns early because the value was already written through the
                            // created key; the outer using blocks still dispose the base key.
                            return true;
                        }

                        key.SetValue(registryValueName, value, registryValueKind);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening, creating or writing, such as denied access, is
                // logged and turned into false instead of propagating.
                Bgp.Logging.Log($"[SetValue] Registry Exception found: {ex.Message}, of type ?? Stack Trace: {ex.StackTrace}", Bgp.Logging.LogLevel.Err);
                return false;
            }

            return true;
        }
    }
}
