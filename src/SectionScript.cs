/*
 * Loads a plain-text resource file into named sections of key-value pairs and answers typed
 * lookups from them. Read must run, through the constructor's load flag or directly, before any
 * lookup sees data. It rebuilds LoadedData, a list of section-name and dictionary pairs in file
 * order, and AllSections, the distinct names. GetValue checks the name list, fetches the raw text
 * through GetData and converts it to the caller's type, falling back to the supplied default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;

namespace RefuelingNozzle
{
    class SectionScript : IDisposable
    {
        /// <summary>
        /// Read strips only one character from each side of a header, so these markers must stay
        /// single characters.
        /// </summary>
        public char SPLIT_CHAR = ' ';

        public string SECTION_START = "{";
        public string SECTION_END = "}";
        public string COMMENT_PREFIX = "//";

        public int LINES_BETWEEN_SECTIONS = 1;

        public string FileName = "";

        /// <summary>
        /// A section name can occur more than once here, and GetData uses the first entry with a
        /// matching name.
        /// </summary>
        List<Tuple<string, Dictionary<string, string>>> LoadedData = new List<Tuple<string, Dictionary<string, string>>>();
        List<string> AllSections = new List<string>();
        public SectionScript()
        {

        }
        public SectionScript(string FileName, bool load = false)
        {
            this.FileName = FileName;
            if (load)
                Read();
        }
        public string this[string section, string key, string result = ""] =>
            GetValue(section, key, result);

        /// <summary>
        /// result must be non-null, since its ToString() is the fallback text for a missing key.
        /// With the line "speed 12", GetValue(s, "speed", 0) returns 12. With "speed 12.5", the int
        /// conversion throws FormatException and 0 comes back.
        /// </summary>
        public T GetValue<T>(string section, string key, T result)
        {
            if (!SectionExists(section))
                return result;

            object value = GetData(section, key, result.ToString());

            if (value is T variable)
            {
                return variable;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception exception) when (exception is InvalidCastException || exception is FormatException || exception is OverflowException)
            {
                return result;
            }
        }
        public string GetData(string section, string key, string result)
        {
            foreach (Tuple<string, Dictionary<string, string>> entry in LoadedData)
            {
                if (entry.Item1.Equals(section))
                {
                    if (entry.Item2.ContainsKey(key))
                    {
                        return entry.Item2[key];
                    }
                    return result;
                }
            }
            return result;
        }
        public bool SectionExists(string section)
        {
            return AllSections.Contains(section);
        }

        /// <summary>
        /// Returns new lists, but the tuples and dictionaries inside them are the ones Read built.
        /// </summary>
        public List<Tuple<string, Dictionary<string, string>>> GetAllSections() =>
            LoadedData.ToList();
        public List<string> GetAllSectionNames() =>
            AllSections.ToList();

        public void Read()
        {
            LoadedData.Clear();
            AllSections.Clear();

            // Key lines before any header are gathered under the empty section name.
            string currentSection = "";
            Dictionary<string, string> data = new Dictionary<string, string>();

            string content = LoadResourceFile(GetCurrentResourceName(), FileName);
            foreach (string line in content.Split('\n'))
            {
                // Removes carriage returns so CRLF files split cleanly on newline.
                string aLine = line.Replace("\r", "");
                if (!string.IsNullOrEmpty(aLine) && !string.IsNullOrWhiteSpace(aLine))
                {
                    // A header "{name" opens a section whose pairs collect in data until a line
                    // starting or ending with "}". A one-line "{name}" records an empty entry for
                    // name at once.
                    if (aLine.StartsWith(SECTION_START))
                    {
                        currentSection = aLine.Substring(1);
                        if (aLine.EndsWith(SECTION_END))
                        {
                            if (!currentSection.Contains(SECTION_START))
                            {
                                currentSection = currentSection.Remove(currentSection.Length - 1, 1);

                                LoadedData.Add(new Tuple<string, Dictionary<string, string>>(currentSection, new Dictionary<string, string>()));
                                if (!AllSections.Contains(currentSection))
                                    AllSections.Add(currentSection);
                                data.Clear();
                            }
                        }
                    }
                    else if (aLine.EndsWith(SECTION_END) || aLine.StartsWith(SECTION_END))
                    {
                        // Copies data, because data is cleared and reused for the next section.
                        Dictionary<string, string> newData =
                            data.ToDictionary(entry => entry.Key,
                                              entry => entry.Value);
                        LoadedData.Add(new Tuple<string, Dictionary<string, string>>(currentSection, newData));
                        if (!AllSections.Contains(currentSection))
                            AllSections.Add(currentSection);
                        data.Clear();
                    }
                    else
                    {
                        // Comments are recognised only here, so a comment line ending in "}" still
                        // closes a section.
                        if (!aLine.StartsWith(COMMENT_PREFIX))
                        {
                            Tuple<string, string> pair = ConvertToData(aLine);
                            // On a duplicate key within a section, the first value wins.
                            if (!data.ContainsKey(pair.Item1))
                            {
                                data.Add(pair.Item1, pair.Item2);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Splits at the first SPLIT_CHAR: "speed 10 km" gives ("speed", "10 km"), and "key " gives
        /// ("key", ""). Text without the character becomes a key with an empty value.
        /// </summary>
        public Tuple<string, string> ConvertToData(string text)
        {
            int splitIndex = text.IndexOf(SPLIT_CHAR);
            if (splitIndex == -1)
            {
                return new Tuple<string, string>(text, "");
            }
            string value = "";
            if (splitIndex - 1 < text.Length)
            {
                value = text.Substring(splitIndex + 1, (text.Length - splitIndex) - 1);
            }
            return new Tuple<string, string>(text.Substring(0, splitIndex), value);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                FileName = "";
                LoadedData.Clear();
                AllSections.Clear();
            }
        }
    }
}
