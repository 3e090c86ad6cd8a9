/*
 * Creates a MiniMsx machine for a cartridge ROM: the ROM's matching profile supplies the mapper
 * and external SCC slot, and a Konami mapper also gets its starting banks set before the machine
 * is returned.
 */
using Garmetix.MsxAudio.Extraction;

namespace KingsValley.Engine.Extraction
{
    internal static class CartridgeMachines
    {
        public static MiniMsx Create(byte[] rom)
        {
            // A ROM with no matching profile stops here with InvalidDataException.
            var profile = RomExtractionProfiles.FindForRom(rom)
                ?? throw new System.IO.InvalidDataException("No verified cartridge hardware profile.");
            var mapper = RomMapperNames.Parse(profile.RomType);
            var machine = new MiniMsx(rom, mapper) { ExternalSccSlot = profile.ExternalSccSlot };
            if (mapper == RomMapper.Konami)
            {
                // Start with banks 0-3 in the four 8 KB pages.
                machine.SetBank(0x4000, 0);
                machine.SetBank(0x6000, 1);
                machine.SetBank(0x8000, 2);
                machine.SetBank(0xa000, 3);
            }
            return machine;
        }
    }
}
