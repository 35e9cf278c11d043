/*
 * Keeps INI-style settings in memory as sections of name/value pairs, filled by parsing a file, by
 * SetEntry or through Sections, and written back by WriteFile. ReadFile and WriteFile report
 * failure by returning false instead of throwing. All members share one dictionary, so reading
 * adds to what is already held rather than replacing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace OBDALIA.Analytics
{

    public class IniFile
    {
        /// <summary>
        /// Returns the live dictionary, not a copy, so edits made through it are what WriteFile
        /// later writes.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Sections { get { return _sections; } }

        public bool ReadFile(string fileName)
        {
            string[] lines;

            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch (Exception)
            {
                return false; // Couldn't read the file for some reason
            }

            string currentSection = null;

            // Captures the key as word characters and the value as what follows the equals sign; a
            // line with a second equals sign yields two matches and is rejected below.
            const string regexMatch = @"(\w*)\s*=\s*([^=]*)";

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // A header such as "[Main]" names section "Main"; a repeated header reuses the
                // existing section, so its entries merge.
                if (line.Trim().StartsWith("["))
                {
                    currentSection = line.Trim().Trim("[]".ToCharArray());

                    if (!_sections.ContainsKey(currentSection))
                    {
                        _sections.Add(currentSection, new Dictionary<string, string>());
                    }
                }
                else
                {
                    var matches = Regex.Matches(line, regexMatch);

                    // Entry lines before any header, and lines with no equals sign, stop parsing;
                    // entries already stored stay in Sections.
                    if (currentSection == null || matches.Count != 1)
                    {
                        return false;
                    }

                    switch (matches[0].Groups.Count)
                    {
                        case 2:
                            _sections[currentSection][matches[0].Groups[1].Value] = null;
                            break;
                        case 3:
                            // For "speed = 10 " the key is "speed" and the value "10"; a later
                            // line with the same key overwrites it.
                            _sections[currentSection][matches[0].Groups[1].Value] = matches[0].Groups[2].Value.TrimEnd();
                            break;
                        default:
                            return false;
                    }
                }
            }

            return true;
        }

        public bool WriteFile(string fileName)
        {
            var lines = new List<string>();

            foreach (var section in _sections.Keys)
            {
                // A blank line precedes every section header, including the first.
                lines.Add("");
                lines.Add("[" + section + "]");

                foreach (var name in _sections[section].Keys)
                {
                    var value = _sections[section][name];

                    if (value != null)
                    {
                        lines.Add(name + "=" + value);
                    }
                    else
                    {
                        lines.Add(name + "=");
                    }
                }
            }

            try
            {
                File.WriteAllLines(fileName, lines);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public void SetEntry(string section, string name, string value)
        {
            if (!_sections.ContainsKey(section))
            {
                _sections.Add(section, new Dictionary<string, string>());
            }

            if (!_sections[section].ContainsKey(name))
            {
                _sections[section].Add(name, null);
            }

            // Empty or whitespace-only values are kept as null, which WriteFile writes as "name=".
            _sections[section][name] = string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Keyed by section name, then entry name, both compared case-sensitively.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();
    }
}
