/*
 * Runs a Z80 ROM image against a 64 KB memory map with four switchable 8 KB ROM windows and a
 * partial V9938 video chip, so that pictures drawn by the ROM's own routines can be read back from
 * VRAM. CPU memory and port accesses go through nested adapter classes into the bank-switching
 * write handler and the VDP ports. Whenever execution reaches an address below 4000h, a host-side
 * BIOS stub does the work and returns instead. Callers boot first, then run routines with Call or
 * Invoke, which both plant FFFEh as a return address and stop when execution reaches it. Results
 * come back as VRAM, registers, palette, an 8x8 block sheet or a 212-line SCREEN 5 snapshot.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Garmetix.MsxGraphics.Formats;
using KingsValley.Core.Screens;
using Konamiman.Z80dotNet;

namespace KingsValley.Engine.Extraction;

/// <summary>
/// Exact Z80 execution plus enough V9938 fidelity to read rendered SCREEN 5
/// pixels after the official BIOS/menus have issued their real writes.
/// </summary>
public sealed class Msx2VdpRunner
{
    /// <summary>
    /// Full ROM image; banks are copied from it into _mem in 8 KB pages.
    /// </summary>
    private readonly byte[] _rom;
    /// <summary>
    /// Flat 64 KB CPU address space; 4000h-BFFFh holds copies of ROM banks and cannot be written
    /// directly.
    /// </summary>
    private readonly byte[] _mem = new byte[0x10000];
    private readonly Z80Processor _cpu = new();
    private readonly V9938 _vdp = new();

    public Msx2VdpRunner(byte[] rom)
    {
        _rom = rom ?? throw new ArgumentNullException(nameof(rom));
        _cpu.Memory = new MachineMemory(this);
        _cpu.PortsSpace = new MachinePorts(this);
        // Maps ROM pages 0-3 into the four windows, so CPU address 4000h + n equals ROM offset n
        // at start.
        SetBank(0x4000, 0); SetBank(0x6000, 1); SetBank(0x8000, 2); SetBank(0xA000, 3);
        // Any code that reads its VDP port numbers from 0006h/0007h gets port 98h, the data port
        // handled by WritePort and ReadPort.
        _mem[0x0006] = 0x98; _mem[0x0007] = 0x98;
        _mem[0x002B] = 0x11;
        // C9h is the Z80 RET opcode, so a call to FFA7h returns at once.
        _mem[0xFFA7] = 0xC9;
    }

    private void SetBank(int window, int bank)
    {
        // Page count rounds down, so a trailing part-page of the ROM is never mapped; an image
        // under 8 KB maps nothing.
        int pages = _rom.Length / 0x2000;
        if (pages == 0) return;
        // Bank numbers wrap by modulo: with a 128 KB ROM (16 pages), bank 17 maps page 1 at offset
        // 2000h.
        int offset = (bank % pages) * 0x2000;
        Array.Copy(_rom, offset, _mem, window, 0x2000);
    }

    private byte ReadMemory(ushort addr)
        => _mem[addr];

    /// <summary>
    /// Writes inside the ROM windows never change memory; some of them select a bank instead.
    /// </summary>
    private void WriteMemory(ushort addr, byte val)
    {
        if (addr >= 0x4000 && addr < 0xC000)
        {
            // Worked cases: a write to 5000h gives 5000h & 1800h = 1000h and switches window
            // 4000h; 9000h switches window 8000h; 4000h or 5800h match nothing and are dropped.
            if ((addr & 0x1800) == 0x1000)
                SetBank(addr & 0xE000, val);
            return;
        }
        _mem[addr] = val;
    }

    /// <summary>
    /// Ports other than 98h and 99h read as FFh.
    /// </summary>
    private byte ReadPort(byte port) => port switch
    {
        0x98 => _vdp.ReadData(),
        0x99 => _vdp.ReadStatus(),
        _ => 0xFF
    };

    /// <summary>
    /// Writes to any other port are ignored.
    /// </summary>
    private void WritePort(byte port, byte val)
    {
        switch (port)
        {
            case 0x98: _vdp.WriteData(val); break;
            case 0x99: _vdp.WriteControl(val, this); break;
            case 0x9A: _vdp.WritePalette(val); break;
            case 0x9B: _vdp.WriteIndirect(val, this); break;
        }
    }

    /// <summary>
    /// Besides setting the chip register, mirrors R#0-R#7 into RAM at F3DFh and R#8-R#23 at FFE7h
    /// so ROM code reading those bytes sees the current values; higher registers are not mirrored.
    /// </summary>
    public void SetVdpRegister(int reg, byte val)
    {
        _vdp.SetRegister(reg, val);
        if (reg < 8) _mem[0xF3DF + reg] = val;
        else if (reg < 24) _mem[0xFFE7 + reg - 8] = val;
    }

    /// <summary>
    /// Emulates the BIOS entry at pc directly on host state, then pops the return address from the
    /// stack just as the routine's RET would, so execution resumes in the caller.
    /// </summary>
    private void InterceptBios(ushort pc)
    {
        var r = _cpu.Registers;
        ushort hl = (ushort)r.HL, de = (ushort)r.DE, bc = (ushort)r.BC;
        switch (pc)
        {
            // WRTVDP: C selects the register (masked to 0-63) and B is the value.
            case 0x0047: // WRTVDP
                SetVdpRegister(r.C & 0x3F, r.B);
                break;
            case 0x0053: case 0x0171: // SETWRT / MAIN SETWRT
                _vdp.VramDir = hl; break;
            case 0x004A: case 0x0174: // RDVRM / MAIN RDVRM
                r.A = _vdp.Vram[hl]; break;
            case 0x004D: case 0x0177: // WRTVRM / MAIN WRTVRM
                _vdp.Vram[hl] = r.A; break;
            case 0x005C: // LDIRVM
                // These block loops mask VRAM and RAM indices to 16 bits, so a transfer wraps
                // within the low 64 KB; a BC of zero copies nothing.
                for (int i = 0; i < bc; i++) _vdp.Vram[(de + i) & 0xFFFF] = _mem[(hl + i) & 0xFFFF];
                break;
            case 0x0059: // LDIRMV
                for (int i = 0; i < bc; i++) _mem[(de + i) & 0xFFFF] = _vdp.Vram[(hl + i) & 0xFFFF];
                break;
            case 0x0056: case 0x016B: // FILVRM / MAIN FILVRM
                for (int i = 0; i < bc; i++) _vdp.Vram[(hl + i) & 0xFFFF] = r.A;
                break;
            case 0x005F: // CHGMOD
                // Only mode 5 changes registers; any other mode request returns with no effect.
                if (r.A == 5)
                {
                    SetVdpRegister(0, 6);
                    SetVdpRegister(1, 0x60);
                    SetVdpRegister(2, 0x1F);
                    SetVdpRegister(5, 0xEF);
                    SetVdpRegister(6, 0x0F);
                    SetVdpRegister(8, 0x08);
                    SetVdpRegister(9, 0);
                    SetVdpRegister(11, 0);
                }
                break;
            // These entries simply return with A cleared, and the next ones with A set to FFh;
            // nothing else changes.
            case 0x0138: case 0x013E: r.A = 0x00; break;
            case 0x000C: case 0x0141: r.A = 0xFF; break;
            // Listed only for readability; an unlisted address below 4000h also just returns.
            case 0x0024: case 0x0041: case 0x0044: case 0x0062: case 0x0090: break; // benign screen/io calls
        }
        ushort sp = (ushort)r.SP;
        // Return address is little-endian at SP, and SP rises by two as a RET would do.
        ushort retaddr = (ushort)(_mem[sp] | (_mem[(sp + 1) & 0xFFFF] << 8));
        r.SP = (short)(sp + 2);
        r.PC = retaddr;
    }

    /// <summary>
    /// Executes until PC equals stopAddress; the check is made before each step, so a stop address
    /// that is already current returns without running anything.
    /// </summary>
    public void RunUntil(ushort stopAddress, int maxInstructions = 10_000_000)
    {
        var r = _cpu.Registers;
        int n = 0;
        while (r.PC != stopAddress)
        {
            // BIOS stubs do not count toward maxInstructions, only real Z80 instructions do.
            if (r.PC < 0x4000) { InterceptBios(r.PC); continue; }
            _cpu.ExecuteNextInstruction(); n++;
            // Fails once the count exceeds the limit, so exactly maxInstructions instructions are
            // allowed.
            if (n > maxInstructions) throw new TimeoutException($"Z80 execution exceeded {maxInstructions} instructions without reaching 0x{stopAddress:X4}");
        }
    }

    /// <summary>
    /// Starts the ROM at a fixed entry with a fixed stack and runs to a fixed stop address.
    /// </summary>
    public void Boot()
    {
        var r = _cpu.Registers;
        r.SP = unchecked((short)0xF380);
        r.PC = 0x40B5;
        RunUntil(0x4124);
    }

    public void BootContest()
    {
        var r = _cpu.Registers;
        r.SP = unchecked((short)0xF380);
        r.PC = 0x40A3;
        // ROM offset 112h is CPU address 4112h while bank 0 sits at 4000h; the three-byte match
        // selects the first start path.
        if (_rom[0x112] == 0xC3 && _rom[0x113] == 0x61 && _rom[0x114] == 0xF5)
        {
            RunUntil(0x40FA);
            Invoke(0x4F7F);
        }
        else
        {
            RunUntil(0x4114);
        }
        // Both paths finish by running the same routine to its return.
        Invoke(0x5888);
    }

    /// <summary>
    /// Runs one routine until its outermost RET lands on the planted FFFEh address.
    /// </summary>
    public void Call(ushort address, int maxInstructions = 10_000_000)
    {
        var r = _cpu.Registers;
        // 0xDFF0 - 2 = DFEEh, the same slot that Invoke uses for its return address.
        ushort sp = 0xDFF0 - 2;
        _mem[sp] = 0xFE; _mem[(sp + 1) & 0xFFFF] = 0xFF;
        r.SP = (short)sp;
        r.PC = address;
        // PC reaches FFFEh only after a RET pops the planted FEh,FFh bytes, i.e. the return from
        // the called routine.
        RunUntil(0xFFFE, maxInstructions);
    }

    /// <summary>
    /// Writes stage and room into RAM and runs two ROM routines in turn; the room byte is stored
    /// only after the first routine returns.
    /// </summary>
    public void PrepareAndPaint(int stage, int room = 1)
    {
        // Replace only the in-memory record; the original ROM, BIOS and VDP
        // logic are unchanged.
        _mem[0xE254] = 0;
        _mem[0xE242] = (byte)stage; // pyramid number
        Call(0x5C80);
        _mem[0xE243] = (byte)room;  // room number
        Call(0x5CF5);
    }

    /// <summary>
    /// Regenerates the underlying 8x8 tile patterns from rendered SCREEN 5
    /// pixels of the 8000h page.
    /// </summary>
    public byte[] ExtractBlocks(int pyramid)
    {
        // Worked values: pyramid 1 gives stage 1 and pyramid 3 gives stage 21.
        int stage = (pyramid - 1) * 10 + 1;
        PrepareAndPaint(stage);

        // Reads 256 lines of 128 bytes from VRAM 8000h-FFFFh; each byte holds two pixels, high
        // nibble on the left.
        var pixels = new byte[256, 256];
        for (int y = 0; y < 256; y++)
        {
            int row = 0x8000 + y * 0x80;
            for (int b = 0; b < 0x80; b++)
            {
                byte v = _vdp.Vram[row + b];
                pixels[y, b * 2] = (byte)(v >> 4);
                pixels[y, b * 2 + 1] = (byte)(v & 0xF);
            }
        }

        var blocks = new byte[256 * 32];
        for (int block = 0; block < 256; block++)
        {
            // Blocks lie in a grid 32 wide and 8 high, so only rows 0-63 of the page are used;
            // block 37 gives by = 8, bx = 40 and dst = 1184.
            int by = (block >> 5) * 8, bx = (block & 31) * 8;
            int dst = block * 32;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x += 2)
                {
                    byte left = pixels[by + y, bx + x];
                    byte right = pixels[by + y, bx + x + 1];
                    // Packs the two pixels back as high/low nibbles, 4 bytes per row and 32 bytes
                    // per block.
                    blocks[dst + y * 4 + x / 2] = (byte)((left << 4) | (right & 0xF));
                }
        }
        return blocks;
    }

    public byte Memory(ushort address) => ReadMemory(address);
    /// <summary>
    /// Registers come back as a copy, while Vram and Palette hand out the live arrays.
    /// </summary>
    public byte[] VdpRegisters => (byte[])_vdp.Regs.Clone();
    public byte[] Vram => _vdp.Vram;
    public (int R, int G, int B)[] Palette => _vdp.Pal;

    /// <summary>
    /// Goes through the CPU write path, so an address in 4000h-BFFFh switches banks rather than
    /// storing.
    /// </summary>
    public void SetMemory(ushort address, byte value) => WriteMemory(address, value);

    /// <summary>Invokes a ROM routine and stops at its matching RET.</summary>
    public void Invoke(ushort address, byte? accumulator = null, ushort? hl = null, ushort? de = null,
        ushort? bc = null, ushort? ix = null, byte? b = null)
    {
        var r = _cpu.Registers;
        if (accumulator != null) r.A = accumulator.Value;
        // B is set before BC, so a caller that passes both gets the whole BC pair.
        if (b != null) r.BC = (short)(b.Value << 8 | (byte)r.BC);
        if (hl != null) r.HL = (short)hl.Value;
        if (de != null) r.DE = (short)de.Value;
        if (bc != null) r.BC = (short)bc.Value;
        if (ix != null) r.IX = (short)ix.Value;
        // Stack and return slot are fixed at DFEEh, overwriting whatever RAM held there.
        r.SP = unchecked((short)0xDFEE);
        r.PC = address;
        _mem[0xDFEE] = 0xFE; _mem[0xDFEF] = 0xFF;
        // Unlike RunUntil, this budget counts BIOS stubs as steps too, two million in all.
        for (int n = 0; n < 2_000_000; n++)
        {
            // Checked before each step, so the routine's final RET into FFFEh ends the call.
            if (r.PC == 0xFFFE) return;
            if (r.PC < 0x4000) InterceptBios(r.PC);
            else _cpu.ExecuteNextInstruction();
        }
        throw new TimeoutException($"Native inspection call {address:X4} exceeded its instruction budget at PC={r.PC:X4}, SP={(ushort)r.SP:X4}.");
    }

    /// <summary>
    /// Copies the displayed 212 lines of a SCREEN 5 page and converts the palette to 8-bit colour.
    /// </summary>
    public ScreenData SnapshotScreen5()
    {
        // Mode bits of R#0 (mask 0Eh) must read 06h, as CHGMOD mode 5 sets.
        if ((_vdp.Regs[0] & 0x0E) != 0x06) throw new InvalidOperationException("The VDP is not in SCREEN 5.");
        // Page base comes from R#2 bits 5-6: R#2 = 1Fh gives base 0, R#2 = 3Fh gives 8000h.
        int displayBase = (_vdp.Regs[2] & 0x60) << 10;
        // 212 lines × 128 bytes = 27136 bytes of packed 4-bit pixels.
        byte[] packed = Vram.AsSpan(displayBase, 212 * 128).ToArray();
        // Scales 0-7 channels to 0-255 with integer division: 7 gives 255 and 3 gives 109.
        ScreenColor[] palette = _vdp.Pal
            .Select(c => new ScreenColor((byte)(c.Item1 * 255 / 7), (byte)(c.Item2 * 255 / 7), (byte)(c.Item3 * 255 / 7), 255))
            .ToArray();
        // When R#8 bit 5 is clear, colour 0 is shown in the colour chosen by the low nibble of
        // R#7.
        if ((_vdp.Regs[8] & 0x20) == 0) palette[0] = palette[_vdp.Regs[7] & 0x0F];
        return new ScreenData(256, 212, false, palette, Packed4Bpp.Unpack(packed, 256 * 212));
    }

    public void BootVerified()
    {
        // Only the ROM image with this exact hash uses the entry points below;
        // any other image falls back to the generic boot.
        string sha1 = Convert.ToHexString(SHA1.HashData(_rom)).ToLowerInvariant();
        if (sha1 != "89d96d4b92d9a1c220cae0240cf0c00f310d14aa")
        {
            Boot();
            return;
        }
        var r = _cpu.Registers;
        r.SP = unchecked((short)0xF380);
        r.PC = 0x40BF;
        // Runs the verified image from its own entry to its own stop address, then runs one more
        // routine to its return.
        RunUntil(0x4109);
        Invoke(0x53B6);
    }

    /// <summary>
    /// Adapts the runner to the CPU library's memory interface so every CPU read and write,
    /// including SetContents, goes through ReadMemory and WriteMemory and so through bank
    /// switching.
    /// </summary>
    private sealed class MachineMemory(Msx2VdpRunner runner) : IMemory
    {
        public int Size => 0x10000;
        public byte this[int address] { get => runner.ReadMemory((ushort)address); set => runner.WriteMemory((ushort)address, value); }
        public void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null)
        {
            int n = length ?? contents.Length - startIndex;
            for (int i = 0; i < n; i++) this[startAddress + i] = contents[startIndex + i];
        }
        public byte[] GetContents(int startAddress, int length)
        {
            var v = new byte[length];
            for (int i = 0; i < length; i++) v[i] = this[startAddress + i];
            return v;
        }
    }

    /// <summary>
    /// Port space of 256 entries; bulk SetContents is ignored and GetContents returns zeros instead
    /// of reading ports.
    /// </summary>
    private sealed class MachinePorts(Msx2VdpRunner runner) : IMemory
    {
        public int Size => 0x100;
        public byte this[int port] { get => runner.ReadPort((byte)port); set => runner.WritePort((byte)port, value); }
        public void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null) { }
        public byte[] GetContents(int startAddress, int length) => new byte[length];
    }

    /// <summary>
    /// Partial V9938 model: a 128 KB VRAM, 64 registers, a 16-entry palette, two-byte latches for
    /// control and palette ports and an engine for block, pixel and line commands.
    /// </summary>
    private sealed class V9938
    {
        public readonly byte[] Vram = new byte[0x20000];
        public readonly byte[] Regs = new byte[64];
        /// <summary>
        /// Read/write pointer for port 98h; it wraps within 128 KB.
        /// </summary>
        public int VramDir;
        /// <summary>
        /// Channels are stored as 0-7 values.
        /// </summary>
        public readonly (int R, int G, int B)[] Pal = new (int, int, int)[16];
        /// <summary>
        /// Holds the first byte of a two-byte control sequence, or null when the next byte is a
        /// first byte.
        /// </summary>
        private byte? _controlLatch;
        private byte? _paletteLatch;
        /// <summary>
        /// Progress of an active HMMC transfer: target origin, size, bytes done and the X and Y
        /// step directions; null when none is running.
        /// </summary>
        private (int Dx, int Dy, int Nx, int Ny, int Count, int Sx, int Sy)? _hmmc;

        public byte ReadData()
        {
            byte v = Vram[VramDir & 0x1FFFF]; VramDir = (VramDir + 1) & 0x1FFFF; return v;
        }
        /// <summary>
        /// Reading status also resets the control latch, so the next control byte is treated as a
        /// first byte.
        /// </summary>
        public byte ReadStatus()
        {
            _controlLatch = null;
            // Only status register 2 is modelled: bit 7 is always set there and bit 0 stays set
            // while an HMMC transfer is active.
            return (Regs[15] & 0x0F) == 2 ? (byte)(0x80 | (_hmmc != null ? 1 : 0)) : (byte)0;
        }
        public void WriteData(byte v) { Vram[VramDir & 0x1FFFF] = v; VramDir = (VramDir + 1) & 0x1FFFF; }
        public void WriteControl(byte v, Msx2VdpRunner runner)
        {
            if (_controlLatch == null) { _controlLatch = v; return; }
            byte first = _controlLatch.Value; _controlLatch = null;
            // With bit 7 set the second byte names the register and the first is its value;
            // otherwise the bytes form a VRAM address with bits 14-16 from R#14, e.g. R#14 = 2
            // then 34h, 52h gives 8000h | 1200h | 34h = 9234h.
            if ((v & 0x80) != 0) runner.SetVdpRegister(v & 0x3F, first);
            else VramDir = ((Regs[14] & 7) << 14) | ((v & 0x3F) << 8) | first;
        }
        public void WritePalette(byte v)
        {
            if (_paletteLatch == null) { _paletteLatch = v; return; }
            byte rb = _paletteLatch.Value; _paletteLatch = null;
            int color = Regs[16] & 0x0F;
            // First byte holds red in bits 4-6 and blue in bits 0-2; the second holds green.
            Pal[color] = ((rb >> 4) & 7, v & 7, rb & 7);
            // R#16 auto-increments after each colour and wraps from 15 to 0.
            Regs[16] = (byte)((color + 1) & 0x0F);
        }
        public void WriteIndirect(byte v, Msx2VdpRunner runner)
        {
            int reg = Regs[17] & 0x3F;
            // R#17 bit 7 clear means auto-increment; the top two bits are kept and the 6-bit
            // register number wraps from 63 to 0.
            if ((Regs[17] & 0x80) == 0) Regs[17] = (byte)((Regs[17] & 0xC0) | ((reg + 1) & 0x3F));
            // Goes through the runner so RAM mirroring and command starts happen as for a direct
            // write; writes aimed at R#17 itself are dropped.
            if (reg != 17) runner.SetVdpRegister(reg, v);
        }

        /// <summary>
        /// Stores the value first, so R#44 keeps the last byte sent even while it feeds an HMMC
        /// transfer.
        /// </summary>
        public void SetRegister(int n, byte v)
        {
            Regs[n] = v;
            // HMMC transfer bytes arrive through R#44 while a transfer is active.
            if (n == 44 && _hmmc != null)
            {
                HmmcByte(v);
                return;
            }
            if (n == 46) ExecuteCommand(v);
        }

        private int RegWord(int low, int high) => Regs[low] | (Regs[high] << 8);
        /// <summary>
        /// Byte address is y × 128 + x / 2 with x wrapped to 0-255: x = 10, y = 3 gives 389.
        /// </summary>
        private byte GetVramByte(int x, int y) => Vram[((y & 0x3FF) * 128) + ((x & 0xFF) >> 1) & 0x1FFFF];
        private void PutVramByte(int x, int y, byte val) => Vram[((y & 0x3FF) * 128) + ((x & 0xFF) >> 1) & 0x1FFFF] = val;
        private byte GetPixel(int x, int y) { byte b = GetVramByte(x, y); return (x & 1) == 0 ? (byte)(b >> 4) : (byte)(b & 0xF); }
        private void PutPixel(int x, int y, byte c, int op)
        {
            // Op bit 3 set skips colour 0, leaving the pixel unchanged.
            if ((op & 0x08) != 0 && c == 0) return;
            int addr = ((y & 0x3FF) * 128) + ((x & 0xFF) >> 1) & 0x1FFFF;
            byte old = (x & 1) == 0 ? (byte)(Vram[addr] >> 4) : (byte)(Vram[addr] & 0xF);
            // Logic ops: 1 AND, 2 OR, 3 XOR, 4 inverts the source, any other value replaces; e.g.
            // old 5, colour 3, op 2 gives 7.
            byte n = (op & 7) switch { 1 => (byte)(old & c), 2 => (byte)(old | c), 3 => (byte)(old ^ c), 4 => (byte)(~c & 0xF), _ => c };
            if ((x & 1) == 0) Vram[addr] = (byte)((Vram[addr] & 0x0F) | (n << 4));
            else Vram[addr] = (byte)((Vram[addr] & 0xF0) | (n & 0x0F));
        }

        /// <summary>
        /// Runs the whole command at once when R#46 is written; only HMMC stays pending, fed byte
        /// by byte through R#44.
        /// </summary>
        private void ExecuteCommand(byte v)
        {
            int command = v >> 4, op = v & 0x0F;
            int sx = RegWord(32, 33) & 0x1FF, sy = RegWord(34, 35) & 0x3FF;
            int dx = RegWord(36, 37) & 0x1FF, dy = RegWord(38, 39) & 0x3FF;
            int nx = RegWord(40, 41) & 0x1FF, ny = RegWord(42, 43) & 0x3FF;
            // A zero size counts as the largest size, 512 dots or 1024 lines.
            if (nx == 0) nx = 512;
            if (ny == 0) ny = 1024;
            // R#45 bit 2 makes X step by -1 and bit 3 makes Y step by -1.
            int arg = Regs[45], rightward = (arg & 0x04) != 0 ? -1 : 1, downward = (arg & 0x08) != 0 ? -1 : 1;
            switch (command)
            {
                // Byte-wise copy of the area, stepping X two pixels at a time.
                case 0x0D:
                    for (int y = 0; y < ny; y++)
                        for (int x = 0; x < nx; x += 2) PutVramByte(dx + rightward * x, dy + downward * y, GetVramByte(sx + rightward * x, sy + downward * y));
                    break;
                // Fills the area with the R#44 byte, two pixels per step.
                case 0x0C:
                    for (int y = 0; y < ny; y++)
                        for (int x = 0; x < nx; x += 2) PutVramByte(dx + rightward * x, dy + downward * y, Regs[44]);
                    break;
                // Byte-wise copy of lines from sy to dy, ignoring sx and nx.
                case 0x0E:
                    // Copies from dx to the edge of the line in the X direction.
                    int end = rightward > 0 ? 256 : -1;
                    for (int y = 0; y < ny; y++)
                        for (int x = dx; rightward > 0 ? x < end : x > end; x += 2 * rightward)
                            PutVramByte(x, dy + downward * y, GetVramByte(x, sy + downward * y));
                    break;
                // Pixel-wise copy applying the logic op to each pixel.
                case 0x09:
                    for (int y = 0; y < ny; y++)
                        for (int x = 0; x < nx; x++) PutPixel(dx + rightward * x, dy + downward * y, GetPixel(sx + rightward * x, sy + downward * y), op);
                    break;
                // Pixel-wise fill with the low nibble of R#44 and the logic op.
                case 0x08:
                    for (int y = 0; y < ny; y++)
                        for (int x = 0; x < nx; x++) PutPixel(dx + rightward * x, dy + downward * y, (byte)(Regs[44] & 0xF), op);
                    break;
                // Draws a line of major + 1 pixels; R#45 bit 0 set makes Y the axis stepped each
                // pixel.
                case 0x07:
                {
                    int diagonal = arg & 0x01;
                    int major = RegWord(40, 41) & 0x3FF;
                    int minor = RegWord(42, 43) & 0x3FF;
                    int error = 0;
                    for (int i = 0; i <= major; i++)
                    {
                        PutPixel(dx, dy, (byte)(Regs[44] & 0xF), op);
                        if (diagonal != 0) dy += downward; else dx += rightward;
                        error += minor;
                        // Worked trace: major 4, minor 2 plots (0,0),(1,1),(2,1),(3,2),(4,2) from
                        // origin; a major of zero gives one pixel.
                        if (major != 0 && error * 2 >= major)
                        {
                            error -= major;
                            if (diagonal != 0) dx += rightward; else dy += downward;
                        }
                    }
                    break;
                }
                case 0x0F: // HMMC: SCREEN 5 byte = two pixels
                {
                    // Direction values are stored in the last two fields, which HmmcByte reads
                    // back as rightward and downward.
                    _hmmc = (dx, dy, nx, ny, 0, rightward, downward);
                    // The R#44 value present at start is written as the first byte.
                    HmmcByte(Regs[44]);
                    break;
                }
                // Stop cancels a pending HMMC transfer.
                case 0x00:
                    _hmmc = null;
                    break;
                // These commands are accepted and do nothing.
                case 0x0A: case 0x0B: break;
            }
        }
        private void HmmcByte(byte v)
        {
            if (_hmmc == null) return;
            var (dx, dy, nx, ny, n, rightward, downward) = _hmmc.Value;
            // Width is bytes per row rounded up, so nx = 5 gives width 3 and byte 4 lands in row
            // 1, column 1, two pixels right of dx.
            int width = (nx + 1) / 2, i = n / width, j = n % width;
            // Each transferred byte advances X by two pixels.
            PutVramByte(dx + 2 * rightward * j, dy + downward * i, v);
            n++;
            // Transfer ends after width × ny bytes; later writes to R#44 are just stored.
            if (n >= width * ny) _hmmc = null;
            else _hmmc = (dx, dy, nx, ny, n, rightward, downward);
        }
    }
}
