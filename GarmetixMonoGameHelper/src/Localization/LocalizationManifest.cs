using System.Text.Json.Serialization;

namespace Garmetix.MonoGameHelper.Localization;

/// <summary>The <c>manifest.json</c> beside the culture files: the languages offered.</summary>
public sealed class LocalizationManifest
{
    [JsonPropertyName("languages")]
    public List<LanguageInfo> Languages { get; set; }
}

public sealed class LanguageInfo
{
    /// <summary>The language's own name, e.g. "Português".</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>The culture code, e.g. "pt-BR".</summary>
    [JsonPropertyName("code")]
    public string Code { get; set; }
}
