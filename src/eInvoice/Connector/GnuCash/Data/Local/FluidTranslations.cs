using System.ComponentModel.Design;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace eInvoice.Connector.GnuCash.Data.Local;

public class FluidTranslations
{
    public const string DefaultLanguage = "en";

    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    private Dictionary<string, string> _translations = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("translations")]
    public Dictionary<string, string> TranslationsCI 
    {   get => _translations; 
        // A replaced dictionary is copied into a case-insensitive one, so "EN" and "en" both match
        // and a null from JSON becomes an empty map.
        set =>_translations = value == null ? new(StringComparer.OrdinalIgnoreCase) : new(value, StringComparer.OrdinalIgnoreCase);
    }

    [JsonIgnore]
    public string InvoiceTypeCI { get; set; } = string.Empty;

    public static List<FluidTranslations> ReadFromJson(string filePath)
    {
        try
        {
            // Check if the file exists
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"The file '{filePath}' was not found.");
            }

            // Configure deserialization options
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, // Ignore case when matching JSON properties
                ReadCommentHandling = JsonCommentHandling.Skip, // Ignore comments
                AllowTrailingCommas = true // Allow trailing commas in JSON
            };
            // Read the JSON file
            string jsonContent = File.ReadAllText(filePath);

            // Deserialize the JSON content into a list of translation entries
            List<FluidTranslations> trans = JsonSerializer.Deserialize<List<FluidTranslations>>(jsonContent, options)
                                              ?? throw new Exception("The translations file contains no data");

            int i = 1;
            foreach(var item in trans)
            {
                // Runs before the checks below, so an entry without an English translation fails
                // with that message, not with the missing-data message.
                item.SetCulture();
                if (string.IsNullOrEmpty(item.Key) || item.TranslationsCI == null)
                {
                    // The entry number is counted from 1 in file order.
                    throw new Exception($"Data missing for entry:{i}! Check syntax");

                }
                i++;
            }

            return trans;
        }
        catch (Exception ex)
        {
            // Handle errors and provide a detailed message
            throw new Exception($"Error reading tax data from JSON file '{filePath}':\r\n{ex.Message}", ex);
        }
    }

    public void SetCulture(System.Globalization.CultureInfo? ci = null)
    {
        // With no culture given, the default language is used, so loading the file always sets
        // InvoiceTypeCI to the English text.
        string ci2L = ci != null ? ci.TwoLetterISOLanguageName : DefaultLanguage;

        // Try to get exact match for language
        if (!TranslationsCI.TryGetValue(ci2L, out var translation))
        {
            // Try to get the translation from default language (english). Must exist
            if (!TranslationsCI.TryGetValue(DefaultLanguage, out translation))
            {
                // Any failure here inside ReadFromJson is wrapped again by its catch block, which
                // keeps this as the inner exception.
                throw new Exception($"At least english translation for InvoiceType '{Key}' must exist");
            }
        }

        InvoiceTypeCI = translation;
    }

}
