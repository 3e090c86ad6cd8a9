// STAND-IN for a device: the emulated MSX1 computer (Z80 CPU, TMS9918 VDP with 16 KiB VRAM,
// keyboard matrix, cartridge mapper, SCC) that the maker's audio library runs cartridges in.
// It keeps the machine state callers set and read: BIOS bytes, mapper banks, the memory map,
// VRAM, VDP registers and the key matrix. It has no Z80, so every call that would execute
// cartridge code (Boot, Frame, CallAddress, CallRoutine) throws NotSupportedException, which the
// extraction steps report as "unsupported". Compiled into Garmetix.MsxAudio (see its csproj).

namespace Garmetix.MsxAudio.Extraction;

public sealed class MiniMsx
{
    const string NoProcessor = "The MSX machine in this build is a stand-in without a Z80 processor, so it cannot run cartridge code.";

    readonly byte[] _rom;
    readonly RomMapper _mapper;
    readonly byte[] _bios = new byte[0x4000];
    readonly byte[] _ram = new byte[0x4000];
    // ROM page (8 KiB) shown in each 8 KiB window from 0x4000 to 0xBFFF.
    readonly int[] _pages = new int[4];
    readonly byte[] _keyMatrix = [.. Enumerable.Repeat((byte)0xFF, 11)];

    public MiniMsx(byte[] rom, RomMapper mapper)
    {
        _rom = rom ?? throw new ArgumentNullException(nameof(rom));
        if (rom.Length == 0 || rom.Length % 0x2000 != 0)
            throw new InvalidDataException("A cartridge image is a whole number of 8 KiB pages.");
        _mapper = mapper;
        // Konami mappers start with pages 0-3; ASCII16 shows bank 0 in both 16 KiB windows.
        if (mapper == RomMapper.Ascii16) { SetBank(0x4000, 0); SetBank(0x8000, 0); }
        else for (int window = 0; window < 4; window++) SetBank(0x4000 + window * 0x2000, window);
    }

    /// <summary>Slot of the external SCC cartridge, when the image expects one.</summary>
    public int? ExternalSccSlot { get; set; }
    public bool MainRunning { get; set; } = true;
    /// <summary>BIOS byte 0x2B bit 7 selects 50 Hz interrupts, otherwise 60 Hz.</summary>
    public int FramesPerSecond => (_bios[0x2B] & 0x80) != 0 ? 50 : 60;
    /// <summary>Live VRAM; addresses are masked with 0x3FFF.</summary>
    public byte[] Vram { get; } = new byte[0x4000];
    public byte[] VdpRegisters { get; } = new byte[8];

    /// <summary>Maps a bank into the window at that address: 8 KiB banks for Konami, 16 KiB for ASCII16.</summary>
    public void SetBank(int windowAddress, int bank)
    {
        int pages = _rom.Length / 0x2000;
        if (_mapper == RomMapper.Ascii16)
        {
            if (windowAddress is not (0x4000 or 0x8000)) throw new ArgumentOutOfRangeException(nameof(windowAddress));
            int window = (windowAddress - 0x4000) / 0x2000;
            _pages[window] = bank * 2 % pages;
            _pages[window + 1] = (bank * 2 + 1) % pages;
            return;
        }
        if (windowAddress is < 0x4000 or > 0xA000 || windowAddress % 0x2000 != 0)
            throw new ArgumentOutOfRangeException(nameof(windowAddress));
        _pages[(windowAddress - 0x4000) / 0x2000] = bank % pages;
    }

    public void SetBiosByte(ushort address, byte value)
    {
        if (address >= 0x4000) throw new ArgumentOutOfRangeException(nameof(address));
        _bios[address] = value;
    }

    /// <summary>CPU address space: BIOS below 0x4000, cartridge pages up to 0xBFFF, RAM above.</summary>
    public byte Memory(ushort address) => address switch
    {
        < 0x4000 => _bios[address],
        < 0xC000 => _rom[_pages[(address - 0x4000) / 0x2000] * 0x2000 + (address & 0x1FFF)],
        _ => _ram[address - 0xC000]
    };

    /// <summary>Writes RAM; BIOS and cartridge ROM stay as they are.</summary>
    public void Write(ushort address, byte value)
    {
        if (address >= 0xC000) _ram[address - 0xC000] = value;
    }

    /// <summary>Holds or releases a key; the matrix is active low.</summary>
    public void PressKey(int row, int bit, bool down)
    {
        if (down) _keyMatrix[row] &= (byte)~(1 << bit);
        else _keyMatrix[row] |= (byte)(1 << bit);
    }

    public bool Boot(int maxSteps = 0) => throw new NotSupportedException(NoProcessor);

    public void Frame(int maxSteps = 0) => throw new NotSupportedException(NoProcessor);

    public void CallAddress(ushort address, int maxSteps = 0) => throw new NotSupportedException(NoProcessor);

    public void CallRoutine(ushort address, byte a, ushort hl, ushort de, ushort bc, int maxSteps) =>
        throw new NotSupportedException(NoProcessor);
}
