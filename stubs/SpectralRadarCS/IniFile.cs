// Stand-in for the OCT SDK's ini file helper: reads or writes one key of a plain ini file per call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SpectralRadarCS
{
    /// <summary>
    /// "[Section]" and "Key=Value" lines; names compare case-insensitively, numbers use the invariant culture.
    /// </summary>
    public class IniFile
    {
        private static readonly object sync = new object();

        public IniFile(string path)
        {
            this.path = path;
        }

        private readonly string path;

        public string ReadValue(string section, string key, string dflt)
        {
            lock (sync)
            {
                string[] lines = this.ReadLines();
                int end, i = Find(lines, section, key, out end);
                return i < 0 ? dflt : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>Accepts true/false and 1/0.</summary>
        public bool ReadBoolValue(string section, string key, bool dflt)
        {
            string value = this.ReadValue(section, key, "").ToLowerInvariant();
            return value == "true" || value == "1" || (value != "false" && value != "0" && dflt);
        }

        public double ReadDoubleValue(string section, string key, double dflt)
        {
            double number;
            return double.TryParse(this.ReadValue(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : dflt;
        }

        /// <summary>Replaces the key's line, or adds it to its section, or adds the section at the end.</summary>
        public void WriteValue(string section, string key, object value)
        {
            string text = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (sync)
            {
                List<string> lines = new List<string>(this.ReadLines());
                int end, i = Find(lines.ToArray(), section, key, out end);
                if (i >= 0)
                {
                    lines[i] = text;
                }
                else if (end >= 0)
                {
                    lines.Insert(end, text);
                }
                else
                {
                    lines.AddRange(new[] { "[" + section + "]", text });
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.path)));
                File.WriteAllLines(this.path, lines);
            }
        }

        private string[] ReadLines()
        {
            return File.Exists(this.path) ? File.ReadAllLines(this.path) : new string[0];
        }

        /// <summary>
        /// Index of the key's line in the section, or -1; end is the index after the section's last
        /// entry (-1 when the section is missing).
        /// </summary>
        private static int Find(string[] lines, string section, string key, out int end)
        {
            string current = null;
            end = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                int eq = line.IndexOf('=');
                bool inSection = Same(current, section);
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    end = Same(current, section) ? i + 1 : end;
                }
                else if (inSection && eq > 0 && Same(line.Substring(0, eq).Trim(), key))
                {
                    return i;
                }
                else if (inSection && line.Length > 0)
                {
                    end = i + 1;
                }
            }
            return -1;
        }

        private static bool Same(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
