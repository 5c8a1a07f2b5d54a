/*
 * Reads and writes key=value settings in settings.ini in the application's base directory. Every
 * call rereads the whole file and every set rewrites it whole, so nothing is cached between calls.
 * Both the getter and the setter find a key through FindKey, which matches section and key names
 * case-insensitively and ignores surrounding spaces. A missing file reads as empty, and the first
 * set creates it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IoTLoad
{
    // settings.ini beside the program: "[section]" lines, then "key=value" lines
    public static class clsIniFile
    {
        private static string IniPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini"); } }

        public static string GetIniValue(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, section, key);
            // The value is everything after the first '=', trimmed; for example "A = x=y " gives
            // "x=y".
            return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public static void SetIniValue(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, section, key);
            if (index >= 0)
                lines[index] = key + "=" + value;
            else
            {
                // If the same section header appears twice, new keys always go into the first one.
                int sectionLine = lines.FindIndex(l => IsSection(l, section));
                if (sectionLine < 0)
                {
                    // A section not yet present is appended at the end of the file, followed by
                    // its first key.
                    lines.Add("[" + section + "]");
                    sectionLine = lines.Count - 1;
                }
                int end = sectionLine + 1;
                // The scan stops at the next header, so the new key lands after any blank lines in
                // the section; ["[S]","A=1","","[T]"] gives end 3, and B=3 is inserted just before
                // "[T]".
                while (end < lines.Count && !lines[end].TrimStart().StartsWith("["))
                    end++;
                lines.Insert(end, key + "=" + value);
            }
            // WriteAllLines overwrites the whole file with the edited list.
            File.WriteAllLines(IniPath, lines);
        }

        private static List<string> ReadLines()
        {
            // A missing file gives an empty list, so GetIniValue returns its default and
            // SetIniValue builds the file from scratch.
            return File.Exists(IniPath) ? new List<string>(File.ReadAllLines(IniPath)) : new List<string>();
        }

        private static bool IsSection(string line, string section)
        {
            return string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase);
        }

        // Index of the "key=" line inside the section, or -1
        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                // Every line starting with '[' resets the state, so only lines after a matching
                // header are searched, and key lines before any header never match.
                if (line.StartsWith("["))
                    inSection = IsSection(line, section);
                else if (inSection && line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
