namespace Garmetix.MsxAudio.Extraction;

/// <summary>Cartridge bank-switching hardware.</summary>
public enum RomMapper
{
    /// <summary>Konami 8 KiB banks at 0x4000, 0x6000, 0x8000, 0xA000, no sound chip.</summary>
    Konami,
    /// <summary>Konami 8 KiB banks with the SCC on the cartridge.</summary>
    KonamiScc,
    /// <summary>ASCII 16 KiB banks at 0x4000 and 0x8000.</summary>
    Ascii16
}

/// <summary>The mapper names the profile table uses (openMSX's spelling).</summary>
public static class RomMapperNames
{
    public static RomMapper Parse(string name) => name?.Trim().ToUpperInvariant() switch
    {
        "KONAMI" => RomMapper.Konami,
        "KONAMISCC" => RomMapper.KonamiScc,
        "ASCII16" => RomMapper.Ascii16,
        _ => throw new InvalidDataException("Unknown cartridge mapper '" + name + "'.")
    };
}
