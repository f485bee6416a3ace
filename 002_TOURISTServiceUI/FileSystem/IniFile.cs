/*
 * Keeps an INI file in memory as sections of key/value pairs, with section and key names compared
 * case-insensitively. Nothing is read from disk until Load is called. After that, Read, Write and
 * DeleteKey change only the memory copy. Save writes the text produced by ToString back to the
 * same path. Comment lines are collected from anywhere in the file and written at the top on save,
 * so their original positions are lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TOURISTServiceShared;

namespace TOURISTServiceUI.FileSystem {
    public class IniFile
    {
        private string _iniFileName;
        private readonly Dictionary<string, Dictionary<string, string>> _data;
        private readonly List<string> _comments;
        /// <summary>
        /// Set by Write and DeleteKey, and cleared by Load and Save.
        /// </summary>
        private bool _modified;

        public IniFile(string iniFileName)
        {
            _iniFileName = iniFileName;
            _data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            _comments = new List<string>();
        }

        // Lesen


        public string Read(string section, string key, string defaultValue = "")
        {
            // Returns defaultValue when either the section or the key is missing.
            if (_data.TryGetValue(section, out var sectionData))
            {
                return sectionData.GetValueOrDefault(key, defaultValue);
            }
            return defaultValue;
        }

        // Generischer Zugriff mit Typkonvertierung
        public T Read<T>(string section, string key, T defaultValue = default)
        {
            // An empty value counts as missing, so "Port=" returns defaultValue just like an
            // absent key.
            var value = Read(section, key, string.Empty);

            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            try
            {
                // Spezielle Behandlung für bool
                if (typeof(T) == typeof(bool))
                {
                    if (value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("yes", StringComparison.OrdinalIgnoreCase))
                    {
                        return (T)(object)true;
                    }
                    if (value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("0", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("no", StringComparison.OrdinalIgnoreCase))
                    {
                        return (T)(object)false;
                    }
                }

                // Any other text, and every type that is not bool, goes through Convert.ChangeType
                // with the current culture. A value that does not convert, such as "on" for bool,
                // returns defaultValue instead of throwing.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        // Schreiben


        public void Write(string section, string key, string value)
        {
            if (!_data.TryGetValue(section, out var sectionData))
            {
                sectionData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _data[section] = sectionData;
            }

            // The last write wins, and a key that differs only in case overwrites the existing
            // entry.
            sectionData[key] = value;
            _modified = true;
        }

        // Generisches Schreiben
        public void Write<T>(string section, string key, T value)
        {
            // A null value is stored as an empty string, which Read<T> then treats as missing.
            Write(section, key, value?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Drops the section once its last key is gone. The data is marked modified even if the key
        /// was not there.
        /// </summary>
        public void DeleteKey(string section, string key)
        {
            if (!_data.TryGetValue(section, out var sectionData))
            {
                return;
            }

            sectionData.Remove(key);
            if (sectionData.Count == 0)
            {
                _data.Remove(section);
            }
            _modified = true;
        }

        // File laden & parsen

        public void Load()
        {
            // A missing file leaves the data empty rather than throwing, so the first Save creates
            // the file.
            if (!File.Exists(_iniFileName))
            {
                Parse(string.Empty);
                _modified = false;
                return;
            }

            string content = File.ReadAllText(_iniFileName, Encoding.UTF8);
            Parse(content);
            _modified = false;
        }

        /// <summary>
        /// Key lines before the first header go into the section named "". ToString writes that
        /// section as "[]", which parses back to "". Lines without '=', or beginning with '=', are
        /// dropped. Repeated sections are merged, and for repeated keys the last one wins.
        /// </summary>
        private void Parse(string content)
        {
            _data.Clear();
            _comments.Clear();

            string currentSection = string.Empty;
            var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();

                // Leere Zeilen überspringen
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Kommentare (; oder #)
                if (line.StartsWith(';') || line.StartsWith('#'))
                {
                    _comments.Add(line);
                    continue;
                }

                // Section-Header [Section]
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    currentSection = line[1..^1].Trim();
                    if (!_data.ContainsKey(currentSection))
                    {
                        _data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    continue;
                }

                // Key=Value-Paar
                var equalIndex = line.IndexOf('=');
                if (equalIndex > 0)
                {
                    var key = line[..equalIndex].Trim();
                    // Keys and values are trimmed, so leading and trailing spaces are lost. Text
                    // after an unescaped ';' stays part of the value.
                    var value = line[(equalIndex + 1)..].Trim();

                    // Sicherstellen dass Section existiert
                    if (!_data.ContainsKey(currentSection))
                    {
                        _data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    _data[currentSection][key] = UnescapeValue(value);
                }
            }
        }


        public void Save(Encoding? encoding = null)
        {
            // No BOM on purpose.
            encoding ??= new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

            string content = ToString();

            ApplicationPaths.EnsureParentDirectory(_iniFileName);
            File.WriteAllText(_iniFileName, content, encoding);
            _modified = false;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // Kommentare am Anfang
            foreach (var comment in _comments)
            {
                sb.AppendLine(comment);
            }

            // A blank line separates the comment block from the first section; each later section
            // is also preceded by a blank line.
            if (_comments.Count > 0 && _data.Count > 0)
            {
                sb.AppendLine();
            }

            // Daten
            bool first = true;
            foreach (var section in _data)
            {
                if (!first)
                {
                    sb.AppendLine();
                }

                sb.AppendLine($"[{section.Key}]");

                foreach (var kvp in section.Value)
                {
                    sb.AppendLine($"{kvp.Key}={EscapeValue(kvp.Value)}");
                }

                first = false;
            }

            return sb.ToString();
        }

        // Hilfsmethoden für Escaping

        private static string EscapeValue(string value)
        {
            // Backslashes are escaped first, so the backslashes added by the later replacements
            // are not doubled again. For example, a;b\c becomes a\;b\\c.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Backslash und Semikolon escapen
            return value.Replace("\\", "\\\\")
                       .Replace(";", "\\;")
                       .Replace("\n", "\\n")
                       .Replace("\r", "\\r");
        }

        private static string UnescapeValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // In einem Durchgang, damit "\\n" (Backslash vor n) nicht als Zeilenumbruch gelesen wird
            return System.Text.RegularExpressions.Regex.Replace(value, @"\\([\\;nr])",
                m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", var c => c });
        }

    }
}
