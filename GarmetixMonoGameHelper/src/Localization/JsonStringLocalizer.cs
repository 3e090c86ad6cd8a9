using System.Globalization;
using System.Text.Json;

namespace Garmetix.MonoGameHelper.Localization;

/// <summary>
/// Reads one flat JSON object of key → text per culture, named <c>&lt;culture&gt;.json</c>, from a
/// folder (<c>manifest.json</c> is not a culture). A key missing from the active culture falls back
/// to the default culture, then to the key itself, which is recorded in <see cref="MissingKeys"/>.
/// </summary>
public sealed class JsonStringLocalizer : IStringLocalizer
{
    private readonly Dictionary<string, Dictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing = new();

    public JsonStringLocalizer(string localizationDirectory, string defaultCulture)
    {
        foreach (var file in Directory.EnumerateFiles(localizationDirectory, "*.json"))
        {
            var culture = Path.GetFileNameWithoutExtension(file);
            if (culture.Equals("manifest", StringComparison.OrdinalIgnoreCase)) continue;
            _tables[culture] = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new();
        }
        DefaultCulture = defaultCulture;
        Culture = defaultCulture;
    }

    public string Culture { get; private set; }
    public string DefaultCulture { get; }
    public IReadOnlyCollection<string> AvailableCultures => _tables.Keys;
    public IReadOnlyCollection<string> MissingKeys => _missing;

    public string this[string key]
    {
        get
        {
            if (_tables.TryGetValue(Culture, out var table) && table.TryGetValue(key, out var text)) return text;
            if (_tables.TryGetValue(DefaultCulture, out table) && table.TryGetValue(key, out text)) return text;
            _missing.Add(key);
            return key;
        }
    }

    public string Format(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, this[key], args);

    /// <summary>An unknown culture selects the default one.</summary>
    public void SetCulture(string culture) =>
        Culture = _tables.Keys.FirstOrDefault(c => c.Equals(culture, StringComparison.OrdinalIgnoreCase)) ?? DefaultCulture;
}
