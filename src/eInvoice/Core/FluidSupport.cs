/*
 * Renders Fluid (Liquid) templates for invoices and other text, exposing configured assignments,
 * translations, invoice notes and built-in path, culture and date values as template variables,
 * plus custom filters for paths and output escaping. Initialize must run before TryExpand, because
 * it fills the shared static state: the brace replacement tokens, the translation helpers from
 * every *translations.json in the config folder, and the Assignments section with its optional
 * _extension default. Each TryExpand call builds fresh options and a fresh context, then fills
 * variables through SetExpandedValues, the caller's extra assignments and AddInternalConstants, in
 * that order, so later layers override earlier ones. Finally it renders the template and turns the
 * replacement tokens back into braces.
 */
using eInvoice.Abstractions;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Interfaces;
using eInvoice.Abstractions.Utilities;
using Fluid;
using Fluid.Values;
using log4net;
using Microsoft.Extensions.Configuration;
using System.Text;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace eInvoice.Core;

public static class FluidSupport
{
    /// <summary>
    /// Key/value pairs from the Assignments config section. Their keys also decide which
    /// translations SetExpandedValues may override and which SetTranslations skips. Empty until
    /// Initialize runs.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _assignments = new Dictionary<string, string>();
    private static ILog _log = LogManager.GetLogger("FluidSupport");
    /// <summary>
    /// Directory of the running executable, or AppContext.BaseDirectory when ProcessPath gives no
    /// directory; the config, Images and templates paths are built from it.
    /// </summary>
    private static string _baseFolder = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    /// <summary>
    /// Null unless Assignments has an "_extension" key; Initialize stores it with a leading dot,
    /// and TryExpand uses it when the caller passes no content extension.
    /// </summary>
    private static string _fluid_extension;
    /// <summary>
    /// Tokens that TryExpand turns back into "{" and "}" after rendering; an empty string turns
    /// that step off.
    /// </summary>
    private static string _curly_bracket_open_replacement = string.Empty;
    private static string _curly_bracket_close_replacement = string.Empty;
    private static List<TranslationHelper> _translationHelpers = [];
    public static void Initialize(IConfigurationSection configSection)
    {
        // These registrations apply to TemplateOptions.Default only; TryExpand creates its own
        // options with its own member access strategy.
        TemplateOptions.Default.MemberAccessStrategy.Register<IInvoice>();
        TemplateOptions.Default.MemberAccessStrategy.Register<CustomerData>();
        _curly_bracket_open_replacement = configSection.GetValue("curly_bracket_open_replacement", "");
        _curly_bracket_close_replacement = configSection.GetValue("curly_bracket_close_replacement", "");
        var dirInfo = new DirectoryInfo(Path.Combine(_baseFolder, "config"));
        // Each call adds every matching file again. GetFiles order decides the list order, and a
        // later helper's value overwrites an earlier one for the same key in SetTranslations.
        foreach (var tf in dirInfo.GetFiles("*translations.json", SearchOption.TopDirectoryOnly))
        {
            _translationHelpers.Add(TranslationHelper.CreateFromJson(tf.FullName));
        }
        // Get returns null when the section is missing, so this falls back to an empty dictionary.
        _assignments = configSection.GetSection("Assignments").Get<IReadOnlyDictionary<string, string>>() ?? new Dictionary<string, string>();
        // The "_extension" entry also stays in _assignments, so templates can read it as a
        // variable too. A value of "tex" is stored as ".tex".
        if (_assignments.TryGetValue("_extension", out _fluid_extension))
        {
            if (!_fluid_extension.StartsWith("."))
            {
                _fluid_extension = "." + _fluid_extension;
            }
        }
    }
    /// <summary>
    /// Filter that replaces each platform-invalid file name character with the first argument, or
    /// deletes it when there is no argument. With "-", "a/b:c" becomes "a-b-c" on Windows, but
    /// "a-b:c" on Unix, where only '/' and '\0' are invalid.
    /// </summary>
    private static ValueTask<FluidValue> replace_invalid_filename_chars(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        var value = input.ToStringValue();
        var replacement = "";
        if (arguments.Count > 0)
        {
            replacement = arguments.At(0).ToStringValue();
        }

        if (string.IsNullOrEmpty(value))
        {
            return new StringValue(value);
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        if (invalidChars == null || invalidChars.Length == 0)
        {
            return new StringValue(value);
        }

        var invalidSet = new HashSet<char>(invalidChars);
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (invalidSet.Contains(c))
            {
                sb.Append(replacement);
            }
            else
            {
                sb.Append(c);
            }
        }
        return new StringValue(sb.ToString());
    }
    /// <summary>
    /// Filter that picks an escaping scheme from the ambient "extension" set by TryExpand, using
    /// HTML when none is set. The match is exact and case-sensitive, so ".HTML" or "tex" without a
    /// dot passes the text through unchanged. Under .html, "&lt;a&amp;b&gt;" becomes
    /// "&amp;lt;a&amp;amp;b&amp;gt;".
    /// </summary>
    private static ValueTask<FluidValue> escape_ext(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        var value = input.ToStringValue();
        context.AmbientValues.TryGetValue("extension", out object? extObj);
        string ext = extObj?.ToString() ?? ".html";
        switch (ext)
        {
            case ".tex":
                return new StringValue(TexEncode(value));
            case ".ps":
                return new StringValue(PostscriptEncode(value));
            case ".html":
                return new StringValue(WebUtility.HtmlEncode(value));
            default:
                return new StringValue(value);
        }
    }
    private static ValueTask<FluidValue> to_slash(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        return new StringValue(input.ToStringValue().Replace('\\', '/'));
    }
    /// <summary>
    /// Removes every character that char.IsWhiteSpace accepts, including tabs and line breaks, so
    /// "DE 12 34" becomes "DE1234".
    /// </summary>
    private static ValueTask<FluidValue> remove_blanks(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        return new StringValue(new string(input.ToStringValue().Where(c => !char.IsWhiteSpace(c)).ToArray()));
    }
    /// <summary>
    /// Resolves a configuration file name through StaticHelper. When nothing is found, it writes a
    /// "File … not found" message into the output instead of failing the render.
    /// </summary>
    private static ValueTask<FluidValue> find_file(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        var value = input.ToStringValue();
        var f = StaticHelper.FindAndExpandConfigurationFile(value);
        if (f == null)
        {
            return new StringValue("File " + value + " not found");
        }
        else
        {
            return new StringValue(f);
        }
    }
    private static ValueTask<FluidValue> to_backslash(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        return new StringValue(input.ToStringValue().Replace('/', '\\'));
    }
    /// <summary>
    /// Turns both kinds of slash into the current platform's separator, so template paths work on
    /// Windows and Unix alike.
    /// </summary>
    private static ValueTask<FluidValue> to_pathchar(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        return new StringValue(input.ToStringValue().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
    }
    /// <summary>
    /// Escapes the three characters that are special inside a PostScript string literal, so "a(b)\"
    /// becomes "a\(b\)\\". Null comes back as an empty string.
    /// </summary>
    private static string PostscriptEncode(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input ?? string.Empty;
        }
        var sb = new StringBuilder(input.Length * 2);
        foreach (var c in input)
        {
            switch (c)
            {
                case '(':
                    sb.Append("\\(");
                    break;
                case ')':
                    sb.Append("\\)");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Maps LaTeX special characters to their escaped forms, so "50% &amp; $5" becomes "50\% \&amp;
    /// \$5". A backslash becomes \textbackslash{} because "\\" means a line break in LaTeX, and ^
    /// and ~ get an empty group so they don't act as accents on the next character.
    /// </summary>
    private static string TexEncode(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input ?? string.Empty;
        }
        var sb = new StringBuilder(input.Length * 2);
        foreach (var c in input)
        {
            switch (c)
            {
                case '\\':
                    sb.Append(@"\textbackslash{}");
                    break;

                case '{':
                    sb.Append(@"\{");
                    break;

                case '}':
                    sb.Append(@"\}");
                    break;

                case '#':
                    sb.Append(@"\#");
                    break;

                case '$':
                    sb.Append(@"\$");
                    break;

                case '%':
                    sb.Append(@"\%");
                    break;

                case '&':
                    sb.Append(@"\&");
                    break;

                case '_':
                    sb.Append(@"\_");
                    break;

                case '^':
                    sb.Append(@"\^{}");
                    break;

                case '~':
                    sb.Append(@"\~{}");
                    break;

                case '<':
                    sb.Append(@"\textless{}");
                    break;

                case '>':
                    sb.Append(@"\textgreater{}");
                    break;

                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes every translation for ci as a template variable, skipping keys in excludes, which are
    /// the assignment keys, so it never overwrites an assignment value. Passing false to
    /// StringValue keeps the text from being encoded when it is output.
    /// </summary>
    private static void SetTranslations(TemplateContext context, CultureInfo ci, HashSet<string>? excludes = null)
    {
        if (excludes == null)
        {
            excludes = [];
        }
        foreach (var tr in _translationHelpers)
        {
            foreach (var ts in tr.GetTranslations(ci, true))
            {
                if (!excludes.Contains(ts.Key))
                {
                    context.SetValue(ts.Key, new StringValue(ts.Value, false));
                }
            }
        }
    }
    /// <summary>
    /// Adds fixed variables: special folders, paths under the base folder, NOW, the currency symbol
    /// CS, the culture name CI, its two-letter language CL, DirSep and InvoiceDateCI. TryExpand
    /// calls this last, so these names override any assignment or extra value with the same key.
    /// </summary>
    private static void AddInternalConstants(TemplateContext context, IInvoice? invoice, CultureInfo ci)
    {
        var now = DateTime.Now;
        context.SetValue("CommonApplicationData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        context.SetValue("ApplicationData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        context.SetValue("LocalApplicationData", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        context.SetValue("Personal", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        context.SetValue("CommonDesktopDirectory", Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        context.SetValue("CommonDocuments", Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));

        context.SetValue("BasePath", _baseFolder);
        context.SetValue("ImagesPath", Path.Combine(_baseFolder, "Images"));
        context.SetValue("ConfigPath", Path.Combine(_baseFolder, "config"));
        context.SetValue("TemplatesPath", Path.Combine(_baseFolder, "templates"));
        context.SetValue("NOW", now);
        context.SetValue("CS", invoice?.Symbol ?? "");
        context.SetValue("CI", ci.Name);
        context.SetValue("DirSep", Path.DirectorySeparatorChar);
        context.SetValue("CL", ci.TwoLetterISOLanguageName);
        // Uses the short date pattern of ci, and falls back to the current date when there is no
        // invoice or no invoice date.
        var invoiceCI = invoice?.InvoiceDate?.ToString("d", ci) ?? now.ToString("d", ci);
        context.SetValue("InvoiceDateCI", invoiceCI);
    }

    /// <summary>
    /// Resolves each assignment key through layers, where a later layer wins: the config value,
    /// then a translation with the same key, then a buyer note, then an invoice note. Translations
    /// without an assignment key are set as plain variables first, and the resolved assignments are
    /// written over them.
    /// </summary>
    private static void SetExpandedValues(IInvoice? invoice, TemplateContext context, IReadOnlyDictionary<string, string>? additionalAssignments, CultureInfo ci)
    {
        Dictionary<string, string> values = [];
        var excludes = new HashSet<string>();
        if (_assignments != null)
        {
            foreach (var assignment in _assignments)
            {
                values[assignment.Key] = assignment.Value;
                excludes.Add(assignment.Key);
            }
        }

        // Only keys that are already assignments take a translated value here, and a later helper
        // wins over an earlier one.
        foreach (var th in _translationHelpers)
        {
            foreach (var trans in th.GetTranslations(ci, false))
            {
                if (excludes.Contains(trans.Key))
                {
                    values[trans.Key] = trans.Value;
                }
            }
        }

        if (invoice != null)
        {
            foreach (var assignment in values)
            {
                // The buyer note is checked first and the invoice note second, so when both hold
                // the key the invoice note's value is kept.
                if (invoice.Buyer.Notes?.Dict.ContainsKey(assignment.Key) == true)
                {
                    values[assignment.Key] = invoice.Buyer.Notes.Dict[assignment.Key];
                }
                if (invoice.Notes.Dict.ContainsKey(assignment.Key))
                {
                    values[assignment.Key] = invoice.Notes.Dict[assignment.Key];
                }
            }
        }
        SetTranslations(context, ci, excludes);
        foreach (var assignment in values)
        {
            context.SetValue(assignment.Key, new StringValue(assignment.Value, false));
        }
    }
    /// <summary>
    /// Expands a template and reports errors as a Failure carrying the invoice id instead of
    /// throwing. Null input gives an empty success. The culture comes from ci, then the invoice's
    /// CI, then the invariant culture.
    /// </summary>
    public static Result<string> TryExpand(string input, IInvoice? invoice = null, CultureInfo? ci = null, string? contentExtension = null, IReadOnlyDictionary<string, string>? additionalAssignments = null)
    {
        if (input == null)
        {
            return Result<string>.Success(string.Empty);
        }
        if (contentExtension == null)
        {
            if (_fluid_extension != null)
            {
                contentExtension = _fluid_extension;
            }
        }
        var id = invoice?.InvoiceId ?? "";
        try
        {
            // UnsafeMemberAccessStrategy lets templates read any public member of the model and of
            // set values without registering their types first.
            var to = new TemplateOptions
            {
                MemberAccessStrategy = new UnsafeMemberAccessStrategy(),
                CultureInfo = ci ?? invoice?.CI ?? CultureInfo.InvariantCulture
            };
            to.Filters.AddFilter("replace_invalid_filename_chars", replace_invalid_filename_chars);
            to.Filters.AddFilter("escape_ext", escape_ext);
            to.Filters.AddFilter("find_file", find_file);
            to.Filters.AddFilter("to_slash", to_slash);
            to.Filters.AddFilter("remove_blanks", remove_blanks);
            to.Filters.AddFilter("to_backslash", to_backslash);
            to.Filters.AddFilter("to_pathchar", to_pathchar);

            // AllowFunctions lets templates define and call functions.
            var parser = new FluidParser(new FluidParserOptions { AllowFunctions = true });
            // With an invoice as the model, templates can name its members directly at the top
            // level.
            var context = invoice != null ? new TemplateContext(invoice, to) : new TemplateContext(to);
            if (contentExtension != null)
            {
                context.AmbientValues["extension"] = contentExtension;
            }

            // assignments, translations
            SetExpandedValues(invoice, context, additionalAssignments, to.CultureInfo);
            // Extra assignments are set after the expanded values, so they override assignments
            // and translations, but AddInternalConstants still overrides them afterwards.
            if (additionalAssignments != null)
            {
                foreach (var assignment in additionalAssignments)
                {
                    context.SetValue(assignment.Key, assignment.Value);
                }
            }
            var template = parser.Parse(input);
            AddInternalConstants(context, invoice, to.CultureInfo);
            var result = template.Render(context);
            // Only single-line inputs are logged, which keeps whole templates out of the debug
            // log.
            if (!input.Contains("\n"))
            {
                _log.Debug($"Id:{id} Fluid one line: Expanded: '{input}' to: '{result}'");
            }
            // Configs can write a token in place of a literal brace so that Fluid does not read it
            // as template syntax; the token is swapped back only after rendering.
            if (!string.IsNullOrEmpty(_curly_bracket_open_replacement))
            {
                result = result.Replace(_curly_bracket_open_replacement, "{");
            }
            if (!string.IsNullOrEmpty(_curly_bracket_close_replacement))
            {
                result = result.Replace(_curly_bracket_close_replacement, "}");
            }
            return Result<string>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Error expanding Fluid template for invoice {id}: {ex.Message}");
        }
    }
}
