using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IconAnyFolder {
    // reads and writes the keys of an ini file such as Desktop.ini, as Windows reads them:
    // [section] headers, key=value lines, names matched without regard to case
    internal class iniWriter {
        private string _iniFile;

        #region contructors
        public iniWriter(string iniFile) {
            _iniFile = iniFile;
        }
        #endregion constructors

        #region ini access
        // the key's value, or "" when the file, the section or the key is missing
        public string ReadValue(string section, string key) {
            List<string> lines = readLines();
            int at = findKey(lines, section, key, out _);
            if (at < 0) return "";
            return lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        // replaces the key's line, else adds it to the section, adding the section if missing
        public void WriteValue(string section, string key, string value) {
            List<string> lines = readLines();
            int end;
            int at = findKey(lines, section, key, out end);
            if (at >= 0) {
                lines[at] = key + "=" + value;
            } else {
                if (end < 0) {
                    lines.Add("[" + section + "]");
                    end = lines.Count;
                }
                lines.Insert(end, key + "=" + value);
            }
            writeLines(lines);
        }

        // removes the key's line; a missing file stays missing
        public void RemoveValue(string section, string key) {
            List<string> lines = readLines();
            int at = findKey(lines, section, key, out _);
            if (at < 0) return;
            lines.RemoveAt(at);
            writeLines(lines);
        }
        #endregion ini access

        #region file handling
        // the line of the key in the section, or -1; end is where a new key of the section
        // goes, -1 when the file lacks the section
        private int findKey(List<string> lines, string section, string key, out int end) {
            bool inSection = false;
            end = -1;
            for (int i = 0; i < lines.Count; i++) {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    inSection = sameName(line.Substring(1, line.Length - 2), section);
                    if (inSection) end = i + 1;
                    continue;
                }
                if (!inSection) continue;
                int eq = line.IndexOf('=');
                if (eq > 0 && sameName(line.Substring(0, eq), key)) return i;
                if (line.Length > 0) end = i + 1;
            }
            return -1;
        }

        private bool sameName(string name, string wanted) {
            return string.Equals(name.Trim(), wanted, StringComparison.OrdinalIgnoreCase);
        }

        private List<string> readLines() {
            if (!File.Exists(_iniFile)) return new List<string>();
            return new List<string>(File.ReadAllLines(_iniFile, Encoding.Default));
        }

        private void writeLines(List<string> lines) {
            // opened in place, since Windows refuses to recreate a hidden or system file
            using (FileStream fs = new FileStream(_iniFile, FileMode.OpenOrCreate, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.Default)) {
                fs.SetLength(0);
                foreach (string line in lines) sw.WriteLine(line);
            }
        }
        #endregion file handling
    }
}
