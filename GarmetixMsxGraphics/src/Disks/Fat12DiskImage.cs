/*
 * Parses a FAT12 boot sector's geometry, walks the root directory entries in order and, for each
 * regular file, follows its cluster chain through the first FAT to copy exactly the size recorded
 * in the entry. Results are keyed by 8.3 name, compared case-insensitively. Bad geometry, a bad
 * entry or a broken or cyclic chain raises InvalidDataException rather than returning partial
 * data.
 */
using System.Buffers.Binary;
using System.Text;

namespace Garmetix.MsxGraphics.Disks;

/// <summary>Reads the root directory and regular files from an unmodified FAT12 floppy image.</summary>
public static class Fat12DiskImage
{
    public const int SectorSize = 512;

    public static IReadOnlyDictionary<string, byte[]> ReadRootFiles(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length < SectorSize) throw new InvalidDataException("The disk image is smaller than one sector.");

        int bytesPerSector = Word(image, 11);
        int sectorsPerCluster = image[13];
        int reservedSectors = Word(image, 14);
        int fatCount = image[16];
        int rootEntries = Word(image, 17);
        int sectorsPerFat = Word(image, 22);
        if (bytesPerSector != SectorSize || sectorsPerCluster == 0 || fatCount is 0 or > 2 || reservedSectors == 0 || sectorsPerFat == 0 || rootEntries == 0)
            throw new InvalidDataException("Invalid FAT12 geometry.");

        // Reserved sectors come first, then the FATs, then the root directory rounded up to whole
        // sectors, then data; with 1 reserved sector, two 3-sector FATs and 112 entries, the root
        // starts at 3584 and data at 3584 + 3584 = 7168.
        int rootOffset = (reservedSectors + fatCount * sectorsPerFat) * bytesPerSector;
        int dataOffset = rootOffset + (rootEntries * 32 + bytesPerSector - 1) / bytesPerSector * bytesPerSector;
        int clusterBytes = sectorsPerCluster * bytesPerSector;
        int fatOffset = reservedSectors * bytesPerSector;
        // This is the end offset of the first FAT, the only table the chain walk reads.
        int fatBytes = (reservedSectors + sectorsPerFat) * bytesPerSector;
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < rootEntries; i++)
        {
            int entry = rootOffset + i * 32;
            if (entry + 32 > image.Length) throw new InvalidDataException("Truncated disk directory.");
            // A zero first byte ends the used directory, and 0xE5 marks a deleted entry. Attribute
            // bits 0x08 and 0x10 skip volume labels, long-name entries (attribute 0x0F) and
            // subdirectories.
            if (image[entry] == 0) break;
            if (image[entry] == 0xE5 || (image[entry + 11] & 0x18) != 0) continue;

            string name = Encoding.ASCII.GetString(image, entry, 8).TrimEnd();
            string extension = Encoding.ASCII.GetString(image, entry + 8, 3).TrimEnd();
            string filename = name + (extension.Length > 0 ? "." + extension : "");
            if (filename.Length == 0 || filename.IndexOfAny(['/', '\\', ':']) >= 0) throw new InvalidDataException("Invalid disk filename.");
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(entry + 28, 4));
            if (length > image.Length) throw new InvalidDataException("Invalid disk file length.");
            byte[] bytes = new byte[length];
            nuint read = 0;
            int cluster = Word(image, entry + 26);
            var visited = new HashSet<int>();
            while (read < length)
            {
                // Cluster numbering starts at 2, the first cluster of the data area.
                int source = dataOffset + (cluster - 2) * clusterBytes;
                if (cluster < 2 || cluster >= 0x0FF0 || !visited.Add(cluster) || source < 0 || source + clusterBytes > image.Length)
                    throw new InvalidDataException("Invalid or cyclic FAT12 cluster chain.");
                int count = (int)Math.Min((nuint)clusterBytes, length - read);
                image.AsSpan(source, count).CopyTo(bytes.AsSpan((int)read));
                read += (nuint)count;
                // FAT12 entries are 12 bits. Cluster 4 reads the word at byte 6 and keeps its low
                // 12 bits, while cluster 5 reads the word at byte 7 and keeps its high 12 bits.
                int offset = fatOffset + cluster * 3 / 2;
                if (offset + 2 > fatBytes) throw new InvalidDataException("FAT12 cluster exceeds its table.");
                int next = Word(image, offset);
                cluster = (cluster & 1) == 0 ? next & 0x0FFF : next >> 4;
            }
            if (!files.TryAdd(filename, bytes)) throw new InvalidDataException("Duplicate disk filename.");
        }
        return files;
    }

    private static int Word(byte[] b, int p) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p, 2));
}
