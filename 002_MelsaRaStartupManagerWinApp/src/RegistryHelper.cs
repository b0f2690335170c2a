/*
 * Wraps registry access for the rest of the app: reading and writing values, deleting a value,
 * checking whether a key exists or can be written, and copying or renaming a whole key tree. Every
 * operation goes through OpenKey, which reopens the given root hive in the view matching the OS
 * bitness, and most methods turn exceptions into null or false instead of throwing.
 * CheckWriteAccess remembers results per hive and subkey path in a static cache that lasts for the
 * process, so a path found writable or blocked once is not probed again. RenameKey is built on
 * CopyKey and its recursive helper.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.StartupManager.WinApp
{
    static class RegistryHelper
    {
        /// <summary>
        /// The outer key is the root hive passed by callers; the inner key is either a full subkey
        /// path recorded as writable or the first path prefix that failed. Access to it is not
        /// synchronized.
        /// </summary>
        private static readonly Dictionary<RegistryKey, Dictionary<string, bool>> WriteAccessCache = new Dictionary<RegistryKey, Dictionary<string, bool>>();

        /// <summary>
        /// Uses the 64-bit view on a 64-bit OS so a 32-bit process sees native keys instead of
        /// redirected ones. Only the five predefined roots are recognized, by reference; any other
        /// key yields null, which the callers' ?. turns into a null result. Each call opens a new
        /// base key.
        /// </summary>
        private static RegistryKey OpenKey(RegistryKey rk)
        {
            RegistryView registryView = Globals.Is64BitOS ? RegistryView.Registry64 : RegistryView.Registry32;
            if (rk == Registry.LocalMachine)
                return RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView);
            if (rk == Registry.CurrentUser)
                return RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, registryView);
            if (rk == Registry.ClassesRoot)
                return RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot, registryView);
            if (rk == Registry.CurrentConfig)
                return RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentConfig, registryView);
            if (rk == Registry.PerformanceData)
                return RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.PerformanceData, registryView);
            return null;
        }

        /// <summary>
        /// Checken ob der Benutzer das Recht hat, Änderungen in diesem Hive auszuführen
        /// </summary>
        public static bool CheckWriteAccess(RegistryKey rk, string subKey)
        {
            string checkKey = "";
            try
            {
                // Fast path: only a cached true for this exact path returns early; a cached false
                // is found by the prefix check inside the loop.
                if (WriteAccessCache.ContainsKey(rk) && WriteAccessCache[rk].ContainsKey(subKey) && WriteAccessCache[rk][subKey])
                    return true;

                string[] splittedSubKey = subKey.Split('\\');

                // Walks the path one level at a time, so A\B\C probes A, then A\B, then A\B\C, and
                // a failure is attributed to the shallowest blocked level.
                foreach (string key in splittedSubKey)
                {
                    checkKey += key;

                    // A prefix recorded as blocked earlier ends the check without touching the
                    // registry.
                    if (WriteAccessCache.ContainsKey(rk) && WriteAccessCache[rk].ContainsKey(checkKey) && !WriteAccessCache[rk][checkKey])
                        return false;

                    // Once a level doesn't exist there is nothing deeper to probe, so the path
                    // counts as writable and creating it is left to Write.
                    using RegistryKey baseKey = OpenKey(rk), readKey = baseKey?.OpenSubKey(checkKey);
                    if (readKey == null)
                        break;


                    // Opening for write throws when access is denied; the catch then runs with
                    // checkKey still naming the failing level, without the trailing backslash.
                    baseKey.OpenSubKey(checkKey, true)?.Dispose();
                    checkKey += "\\";
                }

                if (!WriteAccessCache.ContainsKey(rk))
                    WriteAccessCache[rk] = new Dictionary<string, bool>();

                // Only the full requested path is cached as writable, not its prefixes.
                WriteAccessCache[rk][subKey] = true;

                return true;
            }
            catch
            {
                if (!WriteAccessCache.ContainsKey(rk))
                    WriteAccessCache[rk] = new Dictionary<string, bool>();

                WriteAccessCache[rk][checkKey] = false;
                return false;
            }
        }

        /// <summary>
        /// Registry Key abfragen, ob sie vorhanden ist
        /// </summary>
        public static bool KeyExists(RegistryKey rk, string subKey)
        {
            try
            {
                // Returns false both when the key is absent and when opening it throws, for
                // example for lack of read rights.
                using RegistryKey baseKey = OpenKey(rk), key = baseKey?.OpenSubKey(subKey, false);
                return key != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Namen der Werte eines Schlüssels abfragen (leer, wenn er fehlt oder nicht lesbar ist)
        /// </summary>
        public static string[] GetValueNames(RegistryKey rk, string subKey)
        {
            try
            {
                using RegistryKey baseKey = OpenKey(rk), key = baseKey?.OpenSubKey(subKey, false);
                return key?.GetValueNames() ?? Array.Empty<string>();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Namen der Unterschlüssel eines Schlüssels abfragen (leer, wenn er fehlt oder nicht lesbar ist)
        /// </summary>
        public static string[] GetSubKeyNames(RegistryKey rk, string subKey)
        {
            try
            {
                using RegistryKey baseKey = OpenKey(rk), key = baseKey?.OpenSubKey(subKey, false);
                return key?.GetSubKeyNames() ?? Array.Empty<string>();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Registry Wert abfragen, der im angebenenen Schlüssel gespeichert ist
        /// </summary>
        /// <param name="rk">Welche Hauptkategorie soll gelesen werden (Bsp.: Registry.CurrentConfig)</param>
        /// <param name="subKeyName">Name des Unterkategorieschlüssels</param>
        /// <param name="valueName">zu lesender Wert in Schlüssel</param>
        /// <returns>Wert des angebenenen Schlüssels</returns>
        public static object Read(RegistryKey rk, string subKeyName, string valueName)
        {
            try
            {
                // The key is opened read-only, so reading needs no write rights; a missing key or
                // an unrecognized root gives null.
                using RegistryKey baseKey = OpenKey(rk), sk1 = baseKey?.OpenSubKey(subKeyName, false);
                if (sk1 == null)
                    return null;

                try
                {
                    // GetValue returns null for a missing value name, so callers can't tell a
                    // missing value from a missing key.
                    return sk1.GetValue(valueName);
                }
                catch
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Debug("Error reading registry " + valueName);
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wert in angegebenen Schlüssel schreiben (ggf. wird der Schlüssel angelegt)
        /// </summary>
        /// <param name="rk">Wo soll der Schlüssel gelesen werden? (Bsp.: Registry.CurrentConfig)</param>
        /// <param name="subKey">Name des Unterkategorieschlüssels</param>
        /// <param name="keyName">Name des zu schreibenden Wertschlüssels</param>
        /// <param name="value">Wert, der in Schlüssel geschrieben werden soll</param>
        /// <param name="kindValue">Art des Schlüssels (z.B. DWORD)</param>
        /// <returns>Ist Schreibvorgang erfolgreich</returns>
        public static bool Write(RegistryKey rk, string subKey, string keyName, object value, RegistryValueKind kindValue = RegistryValueKind.Unknown)
        {
            try
            {
                string[] splittedSubKey = subKey.Split('\\');
                using RegistryKey baseKey = OpenKey(rk);
                RegistryKey sk1 = null;

                string foldersString = string.Empty;
                // Creates each level in order and keeps the last handle: A\B gives
                // CreateSubKey("A") and then CreateSubKey("A\B"), so sk1 ends as a writable handle
                // to the full path.
                foreach (string key in splittedSubKey)
                {
                    foldersString += key;
                    sk1?.Dispose();
                    sk1 = baseKey?.CreateSubKey(foldersString);
                    foldersString += "\\";
                }

                if (sk1 != null)
                {
                    using RegistryKey writeKey = sk1;
                    // With Unknown, SetValue infers the kind from the .NET type, so a string is
                    // stored as String and an int as DWord.
                    if (kindValue != RegistryValueKind.Unknown)
                        sk1.SetValue(keyName, value, kindValue);
                    else
                        sk1.SetValue(keyName, value);
                    return true;
                }
            }
            catch
            {
                Shared.Lib.Base.Logging.Internals.Log?.Debug("Error writing registry " + keyName);
            }

            // Reached after an exception and when OpenKey gave null for an unrecognized root.
            return false;
        }

        /// <summary>
        /// Einen Eintrag im angegebenen Key löschen
        /// </summary>
        public static bool DeleteKey(RegistryKey rk, string subKey, string KeyName)
        {
            try
            {
                // Opens the key writable without creating it; a null root counts as success.
                using RegistryKey baseKey = OpenKey(rk);
                if (baseKey == null)
                    return true;

                // Removes a value, not a subkey; DeleteValue throws for a missing value name, so
                // that case returns false, as does a missing key.
                using RegistryKey sk1 = baseKey.OpenSubKey(subKey, true);
                if (sk1 == null)
                    return false;
                sk1.DeleteValue(KeyName);
                return true;
            }
            catch
            {
                Shared.Lib.Base.Logging.Internals.Log?.Debug("Error deleting SubKey " + subKey);
                return false;
            }
        }

        /// <summary>
        /// Benennt einen Schlüssel um (kopieren und danach löschen)
        /// </summary>
        public static bool RenameKey(RegistryKey parentKey, string subKey, string newSubKey)
        {
            try
            {
                // The source is deleted only after a complete copy, so a failed copy leaves the
                // original in place, while the destination may keep whatever was copied.
                if (!CopyKey(parentKey, subKey, newSubKey))
                    return false;

                using RegistryKey baseKey = OpenKey(parentKey);
                baseKey?.DeleteSubKeyTree(subKey);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool CopyKey(RegistryKey parentKey, string keyNameSource, string keyNameDestination)
        {
            try
            {
                // The destination is created before the source is checked, so a missing source
                // still leaves an empty destination key behind.
                using RegistryKey baseKey = OpenKey(parentKey);
                using RegistryKey destinationKey = baseKey?.CreateSubKey(keyNameDestination);


                using RegistryKey sourceKey = baseKey?.OpenSubKey(keyNameSource);

                if (sourceKey != null && destinationKey != null)
                    return CopyKeyRecursive(sourceKey, destinationKey);
            }
            catch { }

            return false;
        }

        private static bool CopyKeyRecursive(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            try
            {
                // Each value is written back with the kind read from the source, so a DWORD stays
                // a DWORD instead of being inferred again from the boxed object, and an expandable
                // string keeps its variables unexpanded.
                foreach (string valueName in sourceKey.GetValueNames())
                {
                    object value = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    RegistryValueKind valueKind = sourceKey.GetValueKind(valueName);
                    destinationKey.SetValue(valueName, value, valueKind);
                }

                // Depth first; the first failing subtree stops the walk and returns false, leaving
                // what was already copied.
                foreach (string subKeyName in sourceKey.GetSubKeyNames())
                {
                    using RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName);
                    using RegistryKey destSubKey = destinationKey.CreateSubKey(subKeyName);

                    if (!CopyKeyRecursive(sourceSubKey, destSubKey))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
