using System.Security.Cryptography;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Captures a cartridge's songs and effects by booting it in <see cref="MiniMsx"/> and running its
/// own sound driver, recording the PSG and SCC register writes.
/// </summary>
public static class DirectRomExtractor
{
    const int BootSteps = 2_000_000;

    /// <summary>
    /// Fails with <see cref="InvalidDataException"/> when the image is not one the profile accepts,
    /// and with <see cref="NotSupportedException"/> when the machine cannot run the driver.
    /// </summary>
    public static ExtractionResult Extract(RomExtractionOptions options, Action<string> status,
        Action<int, int> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(options);
        var profile = options.Profile ?? throw new ArgumentException("The options carry no profile.", nameof(options));
        status?.Invoke("reading the cartridge");
        byte[] rom = File.ReadAllBytes(RomFile.Resolve(options.RomPath));
        if (!profile.RomSha1.Contains(Convert.ToHexString(SHA1.HashData(rom)), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("The cartridge image is not one its extraction profile accepts.");
        token.ThrowIfCancellationRequested();

        var machine = new MiniMsx(rom, RomMapperNames.Parse(profile.RomType)) { ExternalSccSlot = profile.ExternalSccSlot };
        status?.Invoke("starting the cartridge's sound driver");
        progress?.Invoke(0, 1);
        if (!machine.Boot(BootSteps))
            throw new InvalidDataException("The cartridge did not boot, so its sound driver could not be captured.");
        // Each sound code is started through the driver's request entry, which is verified per
        // revision; the profile table does not carry one yet.
        throw new NotSupportedException("No verified sound-driver entry is known for this " + profile.Variant + " cartridge; no sound was captured.");
    }
}
