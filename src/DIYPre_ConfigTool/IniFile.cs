using System;
using System.Collections.Generic;
using System.IO;

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// Reads and writes Windows-style INI files ([section] and key=value lines) such as the bundle
    /// .upd files and the .cln clone files. Section and key names are case-insensitive. A missing
    /// file or key gives the default; a write creates or updates the file.
    /// </summary>
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        public string IniReadString(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int keyIndex = FindKey(lines, section, key, out _);
            if (keyIndex < 0)
            {
                return defaultValue;
            }
            string line = lines[keyIndex];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public int IniReadInteger(string section, string key, int defaultValue)
        {
            int value;
            if (int.TryParse(IniReadString(section, key, ""), out value))
            {
                return value;
            }
            return defaultValue;
        }

        public bool KeyExists(string section, string key)
        {
            return FindKey(ReadLines(), section, key, out _) >= 0;
        }

        public void IniWriteString(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int sectionEnd;
            int keyIndex = FindKey(lines, section, key, out sectionEnd);
            string newLine = key + "=" + value;
            if (keyIndex >= 0)
            {
                lines[keyIndex] = newLine;
            }
            else if (sectionEnd >= 0)
            {
                lines.Insert(sectionEnd, newLine);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(newLine);
            }
            File.WriteAllLines(_path, lines);
        }

        public void IniWriteInteger(string section, string key, int value)
        {
            IniWriteString(section, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private List<string> ReadLines()
        {
            if (File.Exists(_path))
            {
                return new List<string>(File.ReadAllLines(_path));
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns the index of the key's line, or -1. sectionEnd is the index after the section's
        /// last key line (where a new key goes), or -1 when the section is missing.
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            bool inSection = false;
            sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                }
                else if (inSection && line.Length > 0 && !line.StartsWith(";"))
                {
                    sectionEnd = i + 1;
                    int equalsIndex = line.IndexOf('=');
                    if (equalsIndex > 0 && string.Equals(line.Substring(0, equalsIndex).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
