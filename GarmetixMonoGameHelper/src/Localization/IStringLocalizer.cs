namespace Garmetix.MonoGameHelper.Localization;

/// <summary>Looks up UI strings by key in the active culture.</summary>
public interface IStringLocalizer
{
    string this[string key] { get; }
    string Format(string key, params object[] args);
    string Culture { get; }
    string DefaultCulture { get; }
    IReadOnlyCollection<string> AvailableCultures { get; }
    /// <summary>Keys asked for that no loaded culture has.</summary>
    IReadOnlyCollection<string> MissingKeys { get; }
    void SetCulture(string culture);
}
