/*
 * Groups numeric sound codes under readable names. The values are plain int constants rather than
 * an enum, so they fit any int parameter. They are neither contiguous nor sorted: all lie between
 * 0x0B and 0x41, with gaps such as 0x20 and 0x22. The compiler accepts two names with the same
 * value, so a new name needs a code that is not already listed here.
 */
namespace KingsValley.Core.Gameplay;

public static class OriginalSounds
{
    public const int GoldenLadder = 0x40;
    public const int DoorUnlocked = 0x0B;
    public const int Jump = 0x13;
    public const int EnemyLanded = 0x14;
    public const int DigShovel = 0x15;
    public const int DigDrill = 0x16;
    public const int DigPickaxe = 0x17;
    public const int DigHammer = 0x18;
    public const int PickItem = 0x19;
    public const int PickSoulStone = 0x1A;
    public const int BoomerangSpin = 0x1B;
    public const int KnifeSpin = 0x1C;
    public const int EnemySpawn = 0x1E;
    public const int GuardSpawn = 0x1D;
    public const int GuardHop = 0x1F;
    public const int RockStop = 0x24;
    public const int DoorEnter = 0x23;
    public const int CoffinClose = 0x25;
    public const int EnemyHit = 0x26;
    public const int PlayerHit = 0x28;
    public const int PlayerDeathJingle = 0x29;
    public const int EnemyFall = 0x2C;
    public const int EnemyVanish = 0x2D;
    public const int ExtraLifeByScore = 0x2A;
    public const int KnifeStop = 0x36;
    public const int BoomerangCatch = 0x35;
    public const int PlayerLand = 0x38;
    public const int PlayerFall = 0x3C;
    public const int Trap = 0x27;
    public const int FallingWall = 0x31;
    public const int PushDoor = 0x21;
    public const int CoffinOpen = 0x41;
}
