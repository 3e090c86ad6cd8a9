using System.Text.Json.Serialization;

namespace Garmetix.MsxAudio;

/// <summary>The sound chips of an MSX with a Konami SCC cartridge.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<MsxChip>))]
public enum MsxChip
{
    /// <summary>AY-3-8910 PSG: registers 0-15.</summary>
    Psg,
    /// <summary>Konami SCC: register = address - 0x9800 (waves 0x00-0x7F, periods 0x80-0x89, volumes 0x8A-0x8E, enable 0x8F).</summary>
    Scc
}

/// <summary>One register write, <paramref name="Time"/> seconds after the start of its sound.</summary>
public readonly record struct MsxRegisterWrite(
    [property: JsonPropertyName("t")] double Time,
    [property: JsonPropertyName("c")] MsxChip Chip,
    [property: JsonPropertyName("r")] int Register,
    [property: JsonPropertyName("v")] int Value);
