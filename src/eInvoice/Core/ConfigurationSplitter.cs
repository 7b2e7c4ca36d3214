/*
 * Reads a configuration text and builds a case-insensitive table keyed by each line's first field.
 * SplitFile resolves the file name, reads it as UTF-8 and calls Split with at least two fields per
 * line. On any error it returns null with a message. Split skips blank lines and lines starting
 * with "//" or "#". A "sep=" line changes the separator for the lines after it. KeyValues then
 * maps each key to its second field.
 */
using eInvoice.Abstractions.Utilities;
using System.ComponentModel.Design;

namespace eInvoice.Core
{
    public class ConfigurationSplitter
    {
        public string ConfigurationFile { get; private set; } = string.Empty;
        private const char DefaultSeparator = ';';
        /// <summary>
        /// Each value is the whole trimmed field array of a line, so index 0 repeats the key.
        /// </summary>
        private Dictionary<string, string[]> _keyValuesList = new (StringComparer.OrdinalIgnoreCase);

        public IDictionary<string, string[]> KeyValuesList
        {
            get => _keyValuesList;
        }
        public IReadOnlyDictionary<string, string> KeyValues
        { 
            get 
            {
                  // Key = lookup; Value = translation
                var keyValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var kvp in _keyValuesList)
                {
                    // Index 1 is the first field after the key, so this needs every stored line to
                    // have at least two parts.
                    keyValues[kvp.Key] = kvp.Value[1];
                }

                return keyValues;
            }
        }
        const string SepText = "sep=";

        public static ConfigurationSplitter? SplitFile(string fileToSplit, out string? errorMessage)
        {
            string fileName = StaticHelper.FindAndExpandConfigurationFile(fileToSplit);
            errorMessage = null;
            if (File.Exists(fileName))
            {
                var splitter = new ConfigurationSplitter();
                string configurationStr = File.ReadAllText(fileName, System.Text.Encoding.UTF8);
                // minParts 2 guarantees the second field that KeyValues reads.
                if (!splitter.Split(configurationStr,2, out var err))
                {
                    errorMessage =  $"Split error in file: '{fileName}': {err}!";
                    return null;
                }
                // The file name is recorded only after a successful split.
                splitter.ConfigurationFile = fileName;

                return splitter;
            } else
            {
               errorMessage = $"Split file '{fileToSplit}' not found!";
               return null;
            }
        }

        public bool Split(string configuration, int minParts, out string errorMsg)
        {
            char sep = DefaultSeparator;
            errorMsg = string.Empty;
            var splitLines = configuration.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);

            int lineNo = 0;
            foreach (var line in splitLines)
            {
                lineNo++;
                string cleanedLine = line;
                if (string.IsNullOrWhiteSpace(cleanedLine))
                {
                    continue;
                }

                // This check runs before the comment checks. For example, "sep=|" makes '|' the
                // separator for all later lines, and any characters after the '|' are ignored.
                if (cleanedLine.StartsWith(SepText, StringComparison.Ordinal))
                {
                    if (cleanedLine.Length <= SepText.Length)
                    {
                        errorMsg = $"{lineNo}: Separator character missing: {cleanedLine}";
                        return false;
                    }
                    sep = cleanedLine[SepText.Length];
                    continue;
                }
                if (cleanedLine.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }
                if (cleanedLine.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }


                // split each line to key / value pairs
                var parts = cleanedLine.Split(sep);
                // The first field is tested before it is trimmed, so a key made only of spaces
                // skips the line without an error.
                if (string.IsNullOrWhiteSpace(parts[0]))
                {
                    continue;
                }

                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = parts[i].ReplaceEscape().Trim();
                }

                var key = parts[0].ToLowerInvariant();
                // For example, "a;b" gives two parts and passes, while "a" fails and stops the
                // whole split.
                if (parts.Length < minParts)
                {
                    errorMsg = $"{lineNo}: Each line requires at least {minParts} parameters: {cleanedLine}";
                    return false;
                }
                // A duplicate key makes Split return false, but the lines already added stay in
                // the table.
                if (_keyValuesList.ContainsKey(key))
                {
                    errorMsg = $"{lineNo}: Key '{key}' already defined.";
                    return false;
                }

                _keyValuesList[key] = parts;

            }
            return true;
        }
    }
}
