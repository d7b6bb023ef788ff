/*
 * Registry access through Microsoft.Win32 in which every failure becomes null, false or nothing,
 * with a warning sent to LogUtil. Each public method fixes a hive and a view and hands off to one
 * of four private helpers, which open the base key for that pair. Reads and existence checks open
 * keys read-only, writes create any missing key on the path, and deletes remove a key with all its
 * subkeys. Keys and handles opened here are disposed here, except the key that GetRegistryKey
 * returns.
 */
using System;
using Microsoft.Win32;

namespace EvteTo.Agent.Utilities
{
    /// <summary>
    /// Registry access that answers null or false for missing keys and values instead of throwing.
    /// The plain forms use the operating system's own view, the 32 and 64 forms that view.
    /// </summary>
    class RegistryUtil
    {
        private const string LocalMachinePrefix = @"HKEY_LOCAL_MACHINE\";

        private static RegistryView NativeView
        {
            // The view follows the operating system's bitness, not the process's, so a 32-bit
            // process on 64-bit Windows reads and writes the 64-bit keys without WOW6432Node
            // redirection.
            get { return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32; }
        }

        private static RegistryKey OpenKey(string key, bool writable, RegistryHive hive, RegistryView view)
        {
            try
            {
                // OpenSubKey gives null for a missing key without throwing, so the catch only sees
                // errors such as denied access or a malformed name, and these also give null.
                return RegistryKey.OpenBaseKey(hive, view).OpenSubKey(key, writable);
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to open registry key {0}: {1}", key, e.Message));
                return null;
            }
        }

        private static string ReadValue(string key, string name, RegistryHive hive, RegistryView view)
        {
            using (RegistryKey registryKey = OpenKey(key, false, hive, view))
            {
                // A missing key or a missing value both give null; any other value comes back
                // through ToString, so a DWORD of 1 reads as "1".
                return registryKey?.GetValue(name)?.ToString();
            }
        }

        private static bool WriteValue(string key, string name, object value, RegistryHive hive, RegistryView view)
        {
            try
            {
                // CreateSubKey opens the key if it exists and otherwise creates every missing
                // level of the path, so a write needs no earlier existence check.
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(hive, view).CreateSubKey(key))
                {
                    // SetValue picks the registry kind from the object's type, for example int as
                    // DWORD and string as a string value.
                    registryKey.SetValue(name, value);
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to write registry value {0}\\{1}: {2}", key, name, e.Message));
                return false;
            }
        }

        private static void DeleteKey(string key, RegistryHive hive, RegistryView view)
        {
            try
            {
                // With false as the second argument, a key that does not exist is no error; other
                // failures are only logged.
                RegistryKey.OpenBaseKey(hive, view).DeleteSubKeyTree(key, false);
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to delete registry key {0}: {1}", key, e.Message));
            }
        }

        public static string ReadRegistryValue(string key, string name, RegistryHive hive)
        {
            return ReadValue(key, name, hive, NativeView);
        }

        public static string ReadRegistryValue32(string key, string name, RegistryHive hive)
        {
            return ReadValue(key, name, hive, RegistryView.Registry32);
        }

        public static bool WriteRegistryValue(string key, string name, object value, RegistryHive hive)
        {
            return WriteValue(key, name, value, hive, NativeView);
        }

        public static bool WriteRegistryValue32(string key, string name, string value, RegistryHive hive)
        {
            return WriteValue(key, name, value, hive, RegistryView.Registry32);
        }

        public static bool WriteRegistryValue64(string key, string name, string value, RegistryHive hive)
        {
            return WriteValue(key, name, value, hive, RegistryView.Registry64);
        }

        public static void DeleteRegistryKey(string key, RegistryHive hive)
        {
            DeleteKey(key, hive, NativeView);
        }

        public static void DeleteRegistryKey32(string key, RegistryHive hive)
        {
            DeleteKey(key, hive, RegistryView.Registry32);
        }

        /// <summary>
        /// The open key, or null when it does not exist. The caller disposes it.
        /// </summary>
        public static RegistryKey GetRegistryKey(string key, bool writable, RegistryHive hive)
        {
            return OpenKey(key, writable, hive, NativeView);
        }

        public static bool RegistryKeyExists(string key, RegistryHive hive)
        {
            using (RegistryKey registryKey = GetRegistryKey(key, false, hive))
            {
                return registryKey != null;
            }
        }

        /// <summary>
        /// Takes a key under HKLM, with or without the "HKEY_LOCAL_MACHINE\" prefix of a full key
        /// name.
        /// </summary>
        public static bool IsRegistryKeyPresent(string key)
        {
            // The prefix is matched ignoring case, so "hkey_local_machine\SOFTWARE\X" becomes
            // "SOFTWARE\X"; only this full prefix is stripped.
            if (key.StartsWith(LocalMachinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring(LocalMachinePrefix.Length);
            }
            return RegistryKeyExists(key, RegistryHive.LocalMachine);
        }

        /// <summary>
        /// True when the HKLM value exists.
        /// </summary>
        public static bool IsRegistryValueNotNull(string key, string valueName)
        {
            using (RegistryKey registryKey = GetRegistryKey(key, false, RegistryHive.LocalMachine))
            {
                // A value that exists counts as true even when it holds an empty string; a missing
                // key gives false.
                return registryKey?.GetValue(valueName) != null;
            }
        }
    }
}
