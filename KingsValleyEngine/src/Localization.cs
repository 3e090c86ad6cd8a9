using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garmetix.MonoGameHelper.Localization;

namespace KingsValley.Engine
{
    /// <summary>
    /// Process-wide localization setup: installs the active <see cref="IStringLocalizer"/> and
    /// resolves the culture to use from the saved preference, the language manifest or the OS.
    /// </summary>
    public static class Localization
    {
        private static readonly object ManifestLock = new();
        private static string? _directory;
        private static IReadOnlyDictionary<string, string>? _nameIndex;
        private static IReadOnlyList<(string Code, string NativeName)>? _languages;

        /// <summary>The active localizer (set once in <see cref="Initialize"/>).</summary>
        public static IStringLocalizer Loc { get; private set; } = NullLocalizer.Instance;

        /// <summary>The culture currently applied to the localizer (a code from the manifest).</summary>
        public static string Culture => Loc.Culture;

        /// <summary>True once <see cref="Initialize"/> has run (even on the fallback path).</summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>The languages listed in the manifest, as code and native name.</summary>
        public static IReadOnlyList<(string Code, string NativeName)> Languages
        {
            get
            {
                EnsureManifest();
                return _languages!;
            }
        }

        /// <summary>
        /// Diagnostic: when HOPESFARM_I18N_DEBUG=1, <see cref="LogMissingKeys"/> reports the missing-key set.
        /// </summary>
        public static bool DebugMissingKeys { get; } =
            Environment.GetEnvironmentVariable("HOPESFARM_I18N_DEBUG") == "1";

        private sealed class NullLocalizer : IStringLocalizer
        {
            public static readonly NullLocalizer Instance = new();
            private NullLocalizer() { }
            public string this[string key] => key;
            /// <summary>
            /// The key itself is used as the format string, so placeholders in raw keys still get
            /// filled with the arguments.
            /// </summary>
            public string Format(string key, params object[] args) =>
                string.Format(CultureInfo.InvariantCulture, key, args);
            public string Culture => "en";
            public string DefaultCulture => "en";
            public IReadOnlyCollection<string> AvailableCultures => Array.Empty<string>();
            public IReadOnlyCollection<string> MissingKeys => Array.Empty<string>();
            public void SetCulture(string culture) { /* nothing to load */ }
        }

        /// <summary>
        /// Point the localizer at the game content. <c>directory</c> is the content ROOT — the
        /// folder that contains <c>Localization/</c>. If <c>Localization/</c> is absent or holds no
        /// *.json, the NullLocalizer is installed instead so a content-path slip shows raw keys
        /// instead of crashing the boot.
        ///
        /// <paramref name="savedLanguage"/> is the persisted preference string. It resolves under this
        /// precedence: (1) a manifest <c>code</c> match, (2) a manifest <c>name</c> match,
        /// (3) null/empty → OS detect, (4) otherwise the localizer's default culture. An unknown
        /// code NEVER throws — a stale save silently lands on the default culture.
        /// </summary>
        public static void Initialize(string contentDirectory, string? savedLanguage)
        {
            // A repeat call only re-resolves and applies the culture. The content directory, the
            // localizer and the manifest cache stay as set by the first call, so a different
            // contentDirectory here has no effect.
            if (IsInitialized)
            {
                SetCulture(ResolveCulture(savedLanguage));
                return;
            }

            // A blank content root counts as missing, so boot takes the NullLocalizer path instead
            // of combining a path onto an empty string.
            var locDir = string.IsNullOrWhiteSpace(contentDirectory)
                ? null
                : Path.Combine(contentDirectory!, "Localization");
            if (locDir is null || !Directory.Exists(locDir) ||
                !Directory.EnumerateFiles(locDir, "*.json").Any())
            {
                // This path is final. Later calls only re-run culture resolution against the
                // NullLocalizer, whose culture list is empty.
                Loc = NullLocalizer.Instance;
                IsInitialized = true;
                Console.WriteLine(
                    $"[Localization] warning: no translation JSON in '{locDir}'. Using NullLocalizer.");
                return;
            }

            // The manifest cache is cleared because Languages may have been read before
            // Initialize. That read would have cached an empty list while no directory was known.
            _directory = locDir;
            _nameIndex = null;
            _languages = null;

            Loc = new JsonStringLocalizer(locDir, "en");

            var desired = ResolveCulture(savedLanguage);
            SetCulture(desired);

            IsInitialized = true;
        }

        /// <summary>
        /// Precedence part 1-4: manifest code → manifest native name → OS detect if null → default.
        /// </summary>
        public static string ResolveCulture(string? savedLanguage)
        {
            var codes = Loc.AvailableCultures;
            // A localizer reporting a blank default culture still yields "en", so resolution
            // always returns a usable code.
            var fallback = string.IsNullOrWhiteSpace(Loc.DefaultCulture) ? "en" : Loc.DefaultCulture;

            // A whitespace-only save is treated as "no preference" and goes to OS detection. A
            // non-empty save that matches nothing goes to the default instead, never to the OS.
            if (!string.IsNullOrWhiteSpace(savedLanguage))
            {
                var value = savedLanguage!.Trim();
                // (1) code first so "th" wins over the native name "ไทย".
                var byCode = MatchCode(value, codes);
                if (byCode is not null) return byCode;

                // (2) then the manifest's native names.
                var byName = MatchName(value);
                if (byName is not null) return byName;

                return fallback;
            }

            return DetectFromOs(codes, fallback);
        }

        /// <summary>Apply a culture to the localizer.</summary>
        public static void SetCulture(string code) => Loc.SetCulture(code);

        /// <summary>
        /// Flush the missing-key log. Gated behind <see cref="DebugMissingKeys"/>.
        /// </summary>
        public static void LogMissingKeys()
        {
            if (!DebugMissingKeys)
                return;

            var missing = Loc.MissingKeys;
            Console.WriteLine($"[i18n] missing keys: {missing.Count}");
            if (missing.Count == 0)
                return;

            // Output is capped at 20 keys so a mostly untranslated build does not flood the
            // console.
            foreach (var key in missing.Take(20))
                Console.WriteLine($"[i18n]   {key}");
            if (missing.Count > 20)
                Console.WriteLine($"[i18n] (showing 20 of {missing.Count})");
        }

        /// <summary>
        /// Strip inline markup tags from a localized string.
        /// </summary>
        public static string Plain(string text) => MarkupRegex.Replace(text, string.Empty);

        /// <summary>
        /// Anything between '&lt;' and the next '&gt;' is removed, e.g. "&lt;b&gt;Gold&lt;/b&gt;
        /// x3" becomes "Gold x3". A lone '&lt;' with no closing '&gt;' is kept.
        /// </summary>
        private static readonly Regex MarkupRegex = new(@"<[^>]+>", RegexOptions.Compiled);

        private static string? MatchCode(string value, IReadOnlyCollection<string> codes)
        {
            foreach (var code in codes)
            {
                if (string.Equals(code, value, StringComparison.OrdinalIgnoreCase))
                    return code;
            }
            return null;
        }

        private static string? MatchName(string value)
        {
            var index = NameIndex();
            return index.TryGetValue(value, out var code) && !string.IsNullOrWhiteSpace(code) ? code : null;
        }

        private static string DetectFromOs(IReadOnlyCollection<string> codes, string fallback)
        {
            CultureInfo os;
            // If reading the OS culture throws for any reason, the default culture is used.
            try { os = CultureInfo.CurrentUICulture; }
            catch { return fallback; }

            // An exact tag match wins first, e.g. an OS culture of "pt-BR" picks a manifest code
            // "pt-BR" before any prefix matching.
            var direct = MatchCode(os.Name, codes);
            if (direct is not null) return direct;

            var two = os.TwoLetterISOLanguageName;
            // Chinese never uses the prefix shortcut. "zh-Hant-HK" or "zh-HK" asks for zh-TW, and
            // "zh-SG" asks for zh-CN. If the requested code is not listed, the default is used,
            // not the other script.
            if (string.Equals(two, "zh", StringComparison.OrdinalIgnoreCase))
            {
                // Only Traditional for an explicit Hant/TW/HK signal; Simplified is the default ask.
                var name = os.Name;
                var wantsTraditional =
                    name.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase);
                var target = wantsTraditional ? "zh-TW" : "zh-CN";
                return MatchCode(target, codes) ?? fallback;
            }

            // Unknown-region shortcut: the first code sharing the primary language subtag.
            if (!string.IsNullOrEmpty(two))
            {
                foreach (var code in codes)
                {
                    if (string.Equals(Prefix(code), two, StringComparison.OrdinalIgnoreCase))
                        return code;
                }
            }

            return fallback;
        }

        private static string Prefix(string code)
        {
            var dash = code.IndexOf('-');
            // With no dash, or a leading dash, the whole code is the prefix, so "de" compares as
            // "de".
            return dash <= 0 ? code : code.Substring(0, dash);
        }

        private static IReadOnlyDictionary<string, string> NameIndex()
        {
            EnsureManifest();
            return _nameIndex!;
        }

        private static void EnsureManifest()
        {
            // The manifest is read at most once per directory. A missing file, a parse failure or
            // an empty list is cached too and not retried until Initialize clears it.
            if (_nameIndex is not null) return;
            lock (ManifestLock)
            {
                if (_nameIndex is not null) return;

                var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var list = new List<(string Code, string NativeName)>();

                try
                {
                    if (_directory is not null)
                    {
                        var path = Path.Combine(_directory, "manifest.json");
                        if (File.Exists(path))
                        {
                            var manifest = JsonSerializer.Deserialize<LocalizationManifest>(File.ReadAllText(path));
                            if (manifest?.Languages is not null)
                            {
                                foreach (var info in manifest.Languages)
                                {
                                    // Entries lacking a name or code are skipped. A repeated name
                                    // maps to its last code in the index, but the Languages list
                                    // keeps every entry.
                                    if (string.IsNullOrWhiteSpace(info.Name) ||
                                        string.IsNullOrWhiteSpace(info.Code))
                                        continue;
                                    names[info.Name] = info.Code;
                                    list.Add((info.Code, info.Name));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged. Whatever was collected before the error is cached,
                    // so the name lookup and Languages can be partial or empty.
                    Console.WriteLine($"[Localization] warning: failed to read manifest.json: {ex.Message}");
                }

                _nameIndex = names;
                _languages = list;
            }
        }
    }
}
