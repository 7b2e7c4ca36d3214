/*
 * Parses user-supplied strings into ZUGFeRD library enums. Each Try method returns false and sets
 * an error message that names the input and, for version, format and profile, lists the allowed
 * values. The Parse methods throw ArgumentException instead. VatSumKey is a value-equality key for
 * grouping VAT totals by rate, tax category and tax type.
 */
using eInvoice.Abstractions.Interfaces;
using s2industries.ZUGFeRD;
namespace eInvoice.Core;

public static class InvoiceHelpers
{
    /// <summary>
    /// Null input yields defaultIfNull without checking it against allowed. Names match
    /// case-insensitively, and Enum.TryParse also accepts numeric strings, so "2" parses to the
    /// member with value 2 and succeeds only if that member is in allowed.
    /// </summary>
    public static bool TryParseZUGFeRDVersion(string? version, ZUGFeRDVersion defaultIfNull, IEnumerable<ZUGFeRDVersion> allowed, out ZUGFeRDVersion zugferdVersion, out string? errorMsg)
    {
        errorMsg = null;
        if (version == null)
        {
            zugferdVersion = defaultIfNull;
            return true;
        }
        if (Enum.TryParse<ZUGFeRDVersion>(version, true, out zugferdVersion) && allowed.Contains(zugferdVersion))
        {
            return true;
        }
        var allowedVersions = string.Join(", ", allowed);
        errorMsg = $"Invalid ZUGFeRD Version: '{version}'. Allowed versions: {allowedVersions}";
        return false;
    }

    /// <summary>
    /// Same rules as TryParseZUGFeRDVersion: null yields the default without checking it, and any
    /// other input must parse and also appear in allowed.
    /// </summary>
    public static bool TryParseZUGFeRDFormat(string? format, ZUGFeRDFormats defaultIfNull, IEnumerable<ZUGFeRDFormats> allowed, out ZUGFeRDFormats zugferdFormat, out string? errorMsg)
    {
        errorMsg = null;
        if (format == null)
        {
            zugferdFormat = defaultIfNull;
            return true;
        }
        if (Enum.TryParse<ZUGFeRDFormats>(format, true, out zugferdFormat) && allowed.Contains(zugferdFormat))
        {
            return true;
        }
        var allowedTypes = string.Join(", ", allowed);
        errorMsg = $"Invalid ZUGFeRD Format: '{format}'. Allowed types: {allowedTypes}";
        return false;
    }

    public static bool TryParseZUGFeRDProfile(string? profile, Profile defaultIfNull, IEnumerable<Profile> allowed, out Profile zugferdProfile, out string? errorMsg)
    {
        errorMsg = null;
        if (profile == null)
        {
            zugferdProfile = defaultIfNull;
            return true;
        }
        if (Enum.TryParse<Profile>(profile, true, out zugferdProfile) && allowed.Contains(zugferdProfile))
        {
            return true;
        }
        var allowedTypes = string.Join(", ", allowed);
        errorMsg = $"Invalid ZUGFeRD Profile: '{profile}'. Allowed types: {allowedTypes}";
        return false;
    }


    /// <summary>
    /// Enum.IsDefined rejects numeric input such as "999" that parses but matches no member. Names
    /// match case-insensitively, so lower-case input finds an upper-case member.
    /// </summary>
    public static bool TryParseCountry(string country, out CountryCodes countryCode, out string errorMsg)
    {
        errorMsg = null!;
        if (Enum.TryParse(country, true, out countryCode) && Enum.IsDefined(typeof(CountryCodes), countryCode))
        {
            return true;
        }
        errorMsg = $"Invalid country code: '{country}'. Check ISO3166-1 alpha-2 codes and Aliastable.txt";
        return false;
    }

    /// <summary>
    /// Throws ArgumentException when the input does not parse, including null or empty input; there
    /// is no Try form.
    /// </summary>
    public static CurrencyCodes ParseCurrency(string currency)
    {
        if (Enum.TryParse(currency, true, out CurrencyCodes currencyCode))
        {
            return currencyCode;
        }
        throw new ArgumentException($"Invalid currency code: {currency}");
    }

    /// <summary>
    /// Like TryParseCountry: case-insensitive names, and numeric values must match a defined
    /// member.
    /// </summary>
    public static bool TryParsePaymentMeansCode(string paymentMeansCode, out PaymentMeansTypeCodes meansCode, out string errorMsg)
    {
        errorMsg = null!;
        if (Enum.TryParse(paymentMeansCode, true, out meansCode) && Enum.IsDefined(typeof(PaymentMeansTypeCodes), meansCode))
        {
            return true;
        }
        errorMsg = $"Invalid payment means code: '{paymentMeansCode}'. Check Documentation\\PaymentMeansCode.txt and Aliastable.txt";
        return false;
    }
    /// <summary>
    /// Throws ArgumentException on input that does not parse.
    /// </summary>
    public static TaxCategoryCodes ParseTaxCategoryCodes(string catCode)
    {
        if (Enum.TryParse(catCode, true, out TaxCategoryCodes res))
        {
            return res;
        }
        throw new ArgumentException($"Invalid tax category code: {catCode}");
    }
    public static TaxExemptionReasonCodes ParseTaxExemptionReasonCodes(string catCode)
    {
        if (Enum.TryParse(catCode, true, out TaxExemptionReasonCodes tf))
        {
            return tf;
        }
        throw new ArgumentException($"Invalid TaxExemptionReasonCodes code: {catCode}");
    }

}
/// <summary>
/// Equals and GetHashCode compare all three fields, so keys built separately for the same rate,
/// category and type land in the same dictionary entry. Decimal equality ignores scale, so 19m and
/// 19.00m form one key. The fields are public and mutable; a key must not change while it is stored
/// in a hashed collection, or it can no longer be found.
/// </summary>
public class VatSumKey(decimal taxRate, TaxCategoryCodes taxCatCode, TaxTypes taxType)
{
    public decimal taxRate = taxRate;
    public TaxCategoryCodes taxCatCode = taxCatCode;
    public TaxTypes taxType = taxType;

    public override bool Equals(object? obj)
    {
        if (obj is not VatSumKey other)
            return false;

        return taxRate == other.taxRate && taxCatCode == other.taxCatCode && taxType == other.taxType;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(taxRate, taxCatCode, taxType);
    }
}
