using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Extraction;

public sealed class RomExtractionOptions
{
    public string RomPath { get; set; } = string.Empty;
    public RomExtractionProfile Profile { get; set; } = null!;
}

/// <summary>What a capture run produced: the package, and one diagnostic line per sound code tried.</summary>
public sealed class ExtractionResult
{
    public ExtractionResult(MsxAudioLibrary library, IReadOnlyList<CaptureDiagnostic> diagnostics)
    {
        Library = library;
        Diagnostics = diagnostics;
    }

    public MsxAudioLibrary Library { get; }
    public IReadOnlyList<CaptureDiagnostic> Diagnostics { get; }
}

/// <summary>One sound code: how many register writes it produced, how long it lasted, and whether it was silent.</summary>
public sealed record CaptureDiagnostic(int Id, int Writes, double Seconds, bool Silent);
