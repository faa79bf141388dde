/*
 * Copies every value under one scanner key below HKEY_LOCAL_MACHINE into an in-memory map, and can
 * later write that copy back over the key. Save must succeed first, because it fills the map that
 * Value reads and Restore writes back. ValueSet changes both the registry and the map, so a later
 * Restore keeps that change.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;

namespace ELDEVIK
{
    class SaveRestoreRegistry
    {
        const string ROOT = "SOFTWARE\\OLEForRetail\\ServiceOPOS\\SCANNER\\";
        string m_key;
        RegistryKey m_subkey = null;
        /// <summary>
        /// Value names mapped to their text; filled only by Save and ValueSet.
        /// </summary>
        Dictionary<string, string> m_map = new Dictionary<string, string>();

        public SaveRestoreRegistry(string keyName)
        {
            m_key = ROOT + keyName;
        }

        /// <summary>
        /// Returns null for any name the map lacks, which is every name until Save succeeds.
        /// </summary>
        public string Value(string name)
        {
            if (m_map.ContainsKey(name) == false)
                return null;
            return (m_map[name]);
        }

        /// <summary>
        /// If the key cannot be opened for writing, neither the registry nor the map changes and
        /// nothing is reported.
        /// </summary>
        public void ValueSet(string name, string value)
        {
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(m_key, true);
            if (regkey != null)
            {
                regkey.SetValue(name, value);
                regkey.Close();
                m_map[name] = value;
            }
        }

        public bool Save()
        {
            try
            {
                m_subkey = Registry.LocalMachine.OpenSubKey(m_key);
                if (m_subkey == null)
                {
                    return false;
                }

                var names = m_subkey.GetValueNames();
                // Each value is kept as its ToString text, so Restore writes it back as a string.
                foreach (var name in names)
                {
                    // We can do this or if the key already exists, possibly throw...
                    m_map.Add(name, m_subkey.GetValue(name).ToString());
                }

                m_subkey.Close();
                m_subkey = null;
                return true;
            }
            catch (Exception)
            {
                if (m_subkey != null)
                    m_subkey.Close();
                m_subkey = null;
                return false;
            }
        }

        public bool Restore()
        {
            try
            {
                m_subkey = Registry.LocalMachine.OpenSubKey(m_key, true);
                if (m_subkey == null)
                {
                    return false;
                }

                // Delete what we have
                var names = m_subkey.GetValueNames();
                // Clearing the key first removes values added since Save, so after Restore the key
                // holds exactly the saved names.
                foreach (var name in names)
                {
                    m_subkey.DeleteValue(name);
                }

                // Add back in what we have saved
                foreach (var name in m_map.Keys)
                {
                    m_subkey.SetValue(name, m_map[name]);
                }

                m_subkey.Close();
                m_subkey = null;
                return true;
            }
            catch (Exception)
            {
                if (m_subkey != null)
                    m_subkey.Close();
                m_subkey = null;
                return false;
            }
        }
    }
}
