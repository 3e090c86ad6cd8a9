// STAND-IN for Konamiman.Z80dotNet's memory interface, as the Z80 processor stand-in uses it.

namespace Konamiman.Z80dotNet;

public interface IMemory
{
    int Size { get; }
    byte this[int address] { get; set; }
    void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null);
    byte[] GetContents(int startAddress, int length);
}
