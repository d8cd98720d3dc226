/*
 * Builds a language table once, lazily and under a lock, from embedded JSON resources and then
 * from loose JSON files beside the app. Every source is merged into one entry per language code.
 * Lookups try the current language, then English, then return the key itself, so callers never get
 * null. SetLanguage only changes which loaded entry is current and never reloads. When no source
 * supplies English, an empty English entry is created, so the fallback layer always exists.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace BackupManager.Core.Localization;

/// <summary>
/// Runtime string catalog. English is the canonical language; every other language is an
/// independent file mapping the same English keys to its own strings, discovered from JSON
/// resources embedded in this assembly under "Localization.Languages" and from a "Languages"
/// folder sitting next to the app at runtime (so shipping a new language later is a matter of
/// dropping a new file, no recompile). Callers read <see cref="T"/> / <see cref="F"/>.
/// A missing key, or a key only added later to English, simply falls back to English text,
/// so a partially translated language still works end to end rather than showing empty
/// strings.
/// </summary>
public static class Loc
{
    /// <summary>
    /// One language: its metadata plus a case-sensitive map from key to text, filled by every
    /// source that shares its code.
    /// </summary>
    private sealed class LanguageData
    {
        public LanguageInfo Info = null!;
        public Dictionary<string, string> Strings = new(StringComparer.Ordinal);
    }

    private static readonly object Sync = new();
    /// <summary>
    /// Null until the first load completes; public members reach the fields below only through
    /// EnsureLoaded.
    /// </summary>
    private static volatile Dictionary<string, LanguageData>? _all;
    private static LanguageData? _current;
    private static LanguageData? _fallback;

    public const string DefaultLanguage = "en";

    /// <summary>The language code currently active (always a real, loaded language, never null).</summary>
    public static string CurrentLanguage
    {
        get
        {
            EnsureLoaded();
            return _current!.Info.Code;
        }
    }

    /// <summary>True when the current language should be laid out right-to-left.</summary>
    public static bool IsRtl
    {
        get
        {
            EnsureLoaded();
            return _current!.Info.IsRtl;
        }
    }

    /// <summary>
    /// Culture to apply for number/date/currency formatting in the current language (see
    /// <see cref="LanguageInfo.CultureName"/>); falls back to <see cref="CultureInfo.InvariantCulture"/>
    /// if the configured culture name is unrecognized by this machine/runtime.
    /// </summary>
    public static CultureInfo Culture
    {
        get
        {
            EnsureLoaded();
            // When a file omits the culture, the language code serves as the culture name; a name
            // the runtime rejects falls back to invariant formatting.
            try { return CultureInfo.GetCultureInfo(_current!.Info.CultureName); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }
    }

    public static IReadOnlyList<LanguageInfo> Languages
    {
        get
        {
            EnsureLoaded();
            // English comes first, then the rest by code, ignoring case; for example, codes fa, de
            // and en come out as en, de, fa.
            return _all!.Values
                .Select(v => v.Info)
                .OrderBy(i => i.Code == DefaultLanguage ? 0 : 1)
                .ThenBy(i => i.Code, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Activates a language by code; unknown codes fall back to English.</summary>
    public static void SetLanguage(string code)
    {
        EnsureLoaded();
        lock (Sync)
        {
            // Null or padded input is normalised. The dictionary ignores case, so "FA" selects
            // "fa", and anything unmatched, including empty input, selects English.
            code = (code ?? "").Trim();
            _current = _all!.TryGetValue(code, out var l) ? l : _fallback!;
        }
    }

    /// <summary>
    /// Translate a key, falling back to English, then to the key itself (which at least shows
    /// something meaningful during development if a key was never defined).
    /// </summary>
    public static string T(string key)
    {
        EnsureLoaded();
        if (_current!.Strings.TryGetValue(key, out var v)) return v;
        if (_fallback!.Strings.TryGetValue(key, out v)) return v;
        return key;
    }

    /// <summary>T() followed by string.Format with the CURRENT culture (so e.g. numbers inside a
    /// translated sentence use the active language's digits/separators).</summary>
    public static string F(string key, params object?[] args)
    {
        var fmt = T(key);
        // Formats with the thread's CurrentCulture. If the translated text's placeholders don't
        // fit the arguments, the unformatted text is returned instead of an exception.
        try { return string.Format(CultureInfo.CurrentCulture, fmt, args); }
        catch (FormatException) { return fmt; }
    }

    /// <summary>True if the active language or the English fallback defines the key.</summary>
    public static bool Has(string key)
    {
        EnsureLoaded();
        return _current!.Strings.ContainsKey(key) || _fallback!.Strings.ContainsKey(key);
    }

    private static void EnsureLoaded()
    {
        // Double-checked: the unlocked test skips locking once loading is done, and the second
        // test inside the lock stops a racing thread from loading twice.
        if (_all != null) return;
        lock (Sync)
        {
            if (_all != null) return;

            var all = new Dictionary<string, LanguageData>(StringComparer.OrdinalIgnoreCase);

            // 1) Languages embedded in the assembly as resources.
            //    The embedded resource name contains the sanitized namespace, e.g.
            //    "BackupManager.Core.Localization.Languages.en.json",
            //    so only the ".Localization.Languages." part is matched.
            var asm = typeof(Loc).Assembly;
            // Embedded resources are merged before loose files, so a loose file with the same code
            // adds keys and overrides embedded text. The metadata from the first source seen for
            // that code is kept.
            foreach (var name in asm.GetManifestResourceNames()
                         .Where(n => n.Contains(".Localization.Languages.", StringComparison.Ordinal)
                                     && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = asm.GetManifestResourceStream(name);
                if (stream == null) continue;
                using var reader = new StreamReader(stream);
                Merge(all, reader.ReadToEnd(), name);
            }

            // 2) Loose files in a "Languages" folder next to the exe (add-a-language-later, no rebuild)
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "Languages");
                if (Directory.Exists(dir))
                {
                    foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
                    {
                        // Each file is guarded separately, so a malformed file is skipped on its
                        // own.
                        try { Merge(all, File.ReadAllText(file), file); }
                        catch { /* a broken user file must never stop the app */ }
                    }
                }
            }
            catch { /* BaseDirectory trouble — ignore */ }

            // English must always be present as the fallback layer.
            if (!all.TryGetValue(DefaultLanguage, out var en))
            {
                // With no English source, English exists with an empty map, so lookups that miss
                // the current language return the key.
                en = new LanguageData
                {
                    Info = new LanguageInfo(DefaultLanguage, "English", false, "en-US")
                };
                all[DefaultLanguage] = en;
            }

            _fallback = en;
            // Start in English unless a language was already chosen.
            _current ??= en;
            // Published last, so a thread that skips the lock on seeing _all finds _current and
            // _fallback set.
            _all = all;
        }
    }

    /// <summary>
    /// Adds one JSON document to the table. It reads the optional _meta for code, name, culture and
    /// rtl, finds or creates the language entry, then copies every top-level string property as a
    /// key.
    /// </summary>
    private static void Merge(Dictionary<string, LanguageData> all, string json, string source)
    {
        // Trailing commas and comments are tolerated; invalid JSON throws JsonException to the
        // caller.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return;

        string? code = null, nativeName = null, culture = null;
        var rtl = false;
        if (doc.RootElement.TryGetProperty("_meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
        {
            if (meta.TryGetProperty("code", out var c)) code = c.GetString();
            if (meta.TryGetProperty("name", out var n)) nativeName = n.GetString();
            if (meta.TryGetProperty("culture", out var cu)) culture = cu.GetString();
            // Only a JSON true turns on right-to-left; a string such as "true" does not.
            if (meta.TryGetProperty("rtl", out var r)) rtl = r.ValueKind == JsonValueKind.True;
        }
        // Without a code in _meta, the code is the last dot-separated part of the name without its
        // extension: "BackupManager.Core.Localization.Languages.en.json" gives "en", and a loose
        // "fa.json" gives "fa".
        code = (string.IsNullOrWhiteSpace(code) ? Path.GetFileNameWithoutExtension(source).Split('.').Last() : code).Trim();

        // An existing entry keeps its metadata; this source only adds or overwrites strings.
        if (!all.TryGetValue(code, out var data))
        {
            data = new LanguageData
            {
                Info = new LanguageInfo(code,
                    string.IsNullOrWhiteSpace(nativeName) ? code : nativeName,
                    rtl,
                    string.IsNullOrWhiteSpace(culture) ? code : culture)
            };
            all[code] = data;
        }

        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Name == "_meta") continue;
            // Only string values become entries, and numbers, objects and arrays are ignored, so
            // keys stay flat. A later source overwrites an earlier value for the same key.
            if (prop.Value.ValueKind == JsonValueKind.String)
                data.Strings[prop.Name] = prop.Value.GetString() ?? "";
        }
    }
}
