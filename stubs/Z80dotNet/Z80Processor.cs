// STAND-IN for a device: the Z80 processor of Konamiman.Z80dotNet. It holds the memory and port
// spaces and the registers callers set and read, but it has no instruction decoder:
// ExecuteNextInstruction throws NotSupportedException, which the extraction steps report as
// "unsupported".

namespace Konamiman.Z80dotNet;

public class Z80Processor
{
    public IMemory Memory { get; set; } = null!;
    public IMemory PortsSpace { get; set; } = null!;
    public Z80Registers Registers { get; } = new();

    public byte ExecuteNextInstruction() =>
        throw new NotSupportedException("The Z80 processor in this build is a stand-in and cannot execute instructions.");
}

/// <summary>The registers callers use; B and C are the halves of BC.</summary>
public sealed class Z80Registers
{
    public byte A { get; set; }
    public short BC { get; set; }
    public short DE { get; set; }
    public short HL { get; set; }
    public short IX { get; set; }
    public short SP { get; set; }
    public ushort PC { get; set; }
    public byte B => (byte)(BC >> 8);
    public byte C => (byte)BC;
}
