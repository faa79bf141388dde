/*
 * Reads, writes and deletes registry values and key trees through one fully qualified path such as
 * "HKEY_LOCAL_MACHINE\Software\VELRARA\UseStash". The text after the last backslash is the value
 * or key name, and the text before the first backslash of the rest picks the root hive. Every
 * method repeats that two-step split before it touches the registry. The integer and copy helpers
 * are built on the string getter and setter, so integers are stored as text and read back by
 * parsing. Paths that cannot be split, or that name an unsupported root, produce the failure or
 * default result.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace DordeDor
{
    public class IHRegistry
    {
        struct SECURITY_DESCRIPTOR
        {
            public byte revision;
            public byte size;
            public short control;
            public IntPtr owner;
            public IntPtr group;
            public IntPtr sacl;
            public IntPtr dacl;
        }

        enum SECURITY_INFORMATION
        {
            OWNER_SECURITY_INFORMATION = 1,
            GROUP_SECURITY_INFORMATION = 2,
            DACL_SECURITY_INFORMATION = 4,
            SACL_SECURITY_INFORMATION = 8,
        }

        /// <summary>
        /// Returns the string in the named value, or defval when the root is unknown, the key is
        /// missing, the value is absent or the value is not a string (the as cast yields null).
        /// Example: "HKEY_CURRENT_USER\Software\X\Name" splits into value "Name", root
        /// "HKEY_CURRENT_USER" and subkey "Software\X". A path with no backslash after its first
        /// character returns null, not defval, because the defval fallback sits inside the split
        /// branches.
        /// </summary>
        public static string RegStringGet(string fullyQualifiedPath, string defval)
        {
            string ret = null;
            // Find last backslash in fullyQualifiedPath to find value name.
            int pos = fullyQualifiedPath.LastIndexOf('\\');
            if (pos > 0) { 
                string valueName = fullyQualifiedPath.Substring(pos + 1);  // right side of key path is the value name
                string keyPath = fullyQualifiedPath.Substring(0, pos);     // left side of key path is the key path

                // Determine which root is to be used.
                pos = keyPath.IndexOf('\\');
                if (pos > 0)
                {
                    string basekey = keyPath.Substring(0, pos);
                    keyPath = keyPath.Substring(pos + 1);
                    RegistryKey key = null;
                    if (basekey == "HKEY_LOCAL_MACHINE")
                        key = Registry.LocalMachine.OpenSubKey(keyPath);
                    else if (basekey == "HKEY_CURRENT_USER")
                        key = Registry.CurrentUser.OpenSubKey(keyPath);
                    else if (basekey == "HKEY_CLASSES_ROOT")
                        key = Registry.ClassesRoot.OpenSubKey(keyPath);

                    if (key != null)
                    {
                        // Default name "null" has zero length path.
                        if (valueName == string.Empty || valueName == "(Default)") valueName = null;
                        ret = key.GetValue(valueName) as string;
                        // Closed as soon as the value is read, so the method keeps no open handle.
                        key.Close();
                    }
                    if (ret == null) ret = defval;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes sval as a string value, accepting only HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER,
        /// so a HKEY_CLASSES_ROOT path that RegStringGet can read returns false here. Unlike the
        /// other methods, keyPath keeps its root prefix, because Registry.SetValue takes the full
        /// key name including the hive. Returns true once SetValue returns, and any exception it
        /// raises, such as access denied, reaches the caller.
        /// </summary>
        public static bool RegStringSet(string fullyQualifiedPath, string sval)
        {
            bool OK = false;
            // Find last backslash in fullyQualifiedPath to find value name.
            int pos = fullyQualifiedPath.LastIndexOf('\\');
            if (pos > 0)
            {
                string valueName = fullyQualifiedPath.Substring(pos + 1);
                string keyPath = fullyQualifiedPath.Substring(0, pos);

                // Determine which root is to be used.
                pos = keyPath.IndexOf('\\');
                if (pos > 0)
                {
                    string basekey = keyPath.Substring(0, pos);
                    if (basekey == "HKEY_LOCAL_MACHINE" || basekey == "HKEY_CURRENT_USER")
                    {
                        // This API will automatically create non-existent subkeys.
                        Registry.SetValue(keyPath, valueName, sval);
                        OK = true;  
                    }
                }
            }
            return OK;
        }

        /// <summary>
        /// Reads through RegStringGet with an empty default, so a missing value, a non-string value
        /// such as a DWORD, or text like "12a" all fail TryParse and yield defval. Example: stored
        /// "7" gives 7, and stored "" gives defval.
        /// </summary>
        public static int RegIntGet(string fullyQualifiedPath, int defval)
        {
            int ret;
            string regVal = RegStringGet(fullyQualifiedPath, "");
            if (!Int32.TryParse(regVal, out ret))
                ret = defval;
            return ret;
        }

        /// <summary>
        /// Stores the number as decimal text, which is the form RegIntGet parses back.
        /// </summary>
        public static bool RegIntSet(string fullyQualifiedPath, int ival)
        {
            return RegStringSet(fullyQualifiedPath, ival.ToString());
        }

        /// <summary>
        /// Deletes one named value from a key opened for writing. Returns true whenever the key
        /// could be opened, even if the value was already absent, because DeleteValue is told not
        /// to throw on a missing value. A missing key or a root other than HKEY_LOCAL_MACHINE or
        /// HKEY_CURRENT_USER returns false.
        /// </summary>
        public static bool RegEntryDelete(string fullyQualifiedPath)
        {
            bool success = false;
            // Find last backslash in fullyQualifiedPath to find value name.
            int pos = fullyQualifiedPath.LastIndexOf('\\');
            if (pos > 0)
            {
                string valueName = fullyQualifiedPath.Substring(pos + 1);
                string keyPath = fullyQualifiedPath.Substring(0, pos);

                // Determine which root is to be used.
                pos = keyPath.IndexOf('\\');
                if (pos > 0)
                {
                    string basekey = keyPath.Substring(0, pos);
                    keyPath = keyPath.Substring(pos + 1);
                    RegistryKey key = null;
                    if (basekey == "HKEY_LOCAL_MACHINE")
                        key = Registry.LocalMachine.OpenSubKey(keyPath, true);
                    else if (basekey == "HKEY_CURRENT_USER")
                        key = Registry.CurrentUser.OpenSubKey(keyPath, true);

                    if (key != null)
                    {
                        key.DeleteValue(valueName, false);
                        key.Close();
                        success = true;
                    }
                }
            }
            return success;
        }


        /// <summary>
        /// Deletes the key named after the last backslash, with all its subkeys, from its parent.
        /// Example: "HKEY_CURRENT_USER\Software\X\Old" opens "Software\X" writable and removes
        /// "Old". A target key that is already missing still returns true. Any exception is
        /// swallowed and returns false, including the null reference raised when the parent key
        /// does not exist.
        /// </summary>
        public static bool RegKeyTreeDelete(string fullyQualifiedPath)
        {
            bool success = false;
            // Find last backslash in fullyQualifiedPath to find key name.
            int pos = fullyQualifiedPath.LastIndexOf('\\');
            if (pos > 0)
            {
                string keyName = fullyQualifiedPath.Substring(pos + 1); 
                string keyPath = fullyQualifiedPath.Substring(0, pos);  

                // Determine which root is to be used.
                pos = keyPath.IndexOf('\\');
                if (pos > 0)
                {
                    string basekey = keyPath.Substring(0, pos);
                    keyPath = keyPath.Substring(pos + 1);
                    RegistryKey key = null;
                    if (basekey == "HKEY_LOCAL_MACHINE")
                        key = Registry.LocalMachine;
                    else if (basekey == "HKEY_CURRENT_USER")
                        key = Registry.CurrentUser;

                    if (key != null)
                    {
                        try
                        {
                            // Searching from the closest ancestor key with write privs...
                            using (RegistryKey k = key.OpenSubKey(keyPath, true))
                            {
                                // if the key to delete is there, then recursively delete it.
                                k.DeleteSubKeyTree(keyName, false);
                                success = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// The last key name of a key path: "HKEY_LOCAL_MACHINE\Software\X\Scanner" gives "Scanner".
        /// </summary>
        public static string RegSubKeyGet(string keyPath)
        {
            // With no backslash, LastIndexOf gives -1 and the whole string is returned, and a
            // trailing backslash returns an empty string.
            return keyPath.Substring(keyPath.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Copies a string value from one fully qualified path to another. The result only reports
        /// whether the source held a string, because the result of RegStringSet is not checked, so
        /// an unsupported destination root still returns true.
        /// </summary>
        public static bool RegistryStringCopy(string source, string dest)
        {
            string val = RegStringGet(source, null);
            if (val != null)
            {
                RegStringSet(dest, val);
            }
            return val != null;
        }

    }
}
