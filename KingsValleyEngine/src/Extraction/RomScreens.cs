/*
 * Drives an emulated MSX cartridge machine to chosen game states and turns its TMS9918 Screen-2
 * video memory into 256×192 indexed screens, gameplay VRAM snapshots and player sprite images.
 * Every capture starts in Boot, then advances frames, taps or holds keyboard-matrix keys, and
 * polls work-RAM bytes or decoded pixel counts until the wanted state appears. It throws
 * InvalidDataException when a frame bound runs out. One machine instance is handed from helper to
 * helper, and each helper advances it further. One ROM, recognised by its SHA-1 digest, takes a
 * separate path that calls cartridge routines and writes RAM directly instead of pressing keys.
 */
using System.Security.Cryptography;
using KingsValley.Core.Screens;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxGraphics.Video;
namespace KingsValley.Engine.Extraction;
public static class RomScreens {
public const int Width = 256;
public const int Height = 192;
public const int TitleFrame = 780;
public static byte[] DecodeScreen2(byte[] vram,byte[] registers) => Tms9918.DecodeScreen2(vram,registers);
/// <summary>
/// Runs exactly frame frames after boot with no input and decodes whatever is on screen then; a
/// frame of 0 captures the state straight after Boot.
/// </summary>
public static ScreenData Capture(byte[] rom,int frame,TitleVariant variant=TitleVariant.Japanese)
{
ArgumentNullException.ThrowIfNull(rom);
var machine=Boot(rom,variant);
for(var i=0;i<frame;i++)machine.Frame();
return new(Width,Height,false,TmsPalette,DecodeScreen2(machine.Vram,machine.VdpRegisters));
}
const int SpaceRow=8; // matrix row holding the space bar
const int SpaceBit=0;
/// <summary>
/// Polls for up to 2400 frames. Once the byte at 0xE200 reads 1, it stops the main loop and invokes
/// two cartridge routines directly, each with a 2,000,000 limit argument, before decoding the
/// screen.
/// </summary>
public static ScreenData CaptureTitle(byte[] rom,TitleVariant variant=TitleVariant.Japanese)
{
ArgumentNullException.ThrowIfNull(rom);
var m=Boot(rom,variant);
for(var i=0;i<2400;i++)
{
m.Frame();
if(m.Memory(0xE200)==1)
{
m.MainRunning=false;
m.CallAddress(0x5D84,2_000_000);
m.CallAddress(0x5DA1,2_000_000);
return ScreenOf(m);
}
}
throw new InvalidDataException("The cartridge did not complete its native title drawing within the frame bound.");
}
/// <summary>
/// Two routes end in the same RAM state, where 0xE200 is 3 and 0xE201 is 6. The digest-matched ROM
/// gets there by calls and direct writes. Any other ROM is driven there through its menus.
/// Cancellation is checked only once on the direct route.
/// </summary>
public static Garmetix.MsxAudio.Extraction.MiniMsx BootToIntro(byte[] rom,CancellationToken token=default)
{
var m=Boot(rom,TitleVariant.Japanese);
if(IsJoySnes(rom))
{
token.ThrowIfCancellationRequested();
m.CallAddress(0x5A3D,2_000_000);
m.CallAddress(0x4192,50_000);
m.CallAddress(0x6611,2_000_000);
m.MainRunning=false;
m.Write(0xE241,1);
m.Write(0xE242,1);
m.Write(0xE243,1);
m.Write(0xE200,3);
m.Write(0xE201,6);
m.Write(0xE24A,0);
return m;
}
// The title must hold at least 20,000 of the 49,152 pixels lit, steady for 120 frames, within 1600
// frames. Up to six space taps must then reach a screen with at most 5000 lit.
if(!WaitForScreen(m,20_000,int.MaxValue,1600,out _))
throw new InvalidDataException("The cartridge did not draw its title before intro capture.");
if(!TapUntilScreen(m,0,5000,6))
throw new InvalidDataException("The cartridge did not reach its start menu before intro capture.");
// Space stays held through the polling loop and is released only on success, so a timeout returns
// an exception with the key still down.
m.PressKey(SpaceRow,SpaceBit,true);
for(var i=0;i<400;i++)
{
token.ThrowIfCancellationRequested();
m.Frame();
if(m.Memory(0xE200)==3&&m.Memory(0xE201)==6)
{
m.PressKey(SpaceRow,SpaceBit,false);
return m;
}
}
throw new InvalidDataException("The cartridge did not enter its native intro within the frame bound.");
}
public static Garmetix.MsxAudio.Extraction.MiniMsx BootToGameplay(
byte[] rom,CancellationToken token=default)
{
ArgumentNullException.ThrowIfNull(rom);
var joySnes=IsJoySnes(rom);
Garmetix.MsxAudio.Extraction.MiniMsx m;
if(joySnes)
{
m=BootToIntro(rom,token);
}
else
{
m=Boot(rom,TitleVariant.Japanese);
if(!WaitForScreen(m,20_000,int.MaxValue,1600,out _))
throw new InvalidDataException("the cartridge never drew the title screen");
TapUntilScreen(m,0,5000,6);
Tap(m,SpaceRow,SpaceBit);
}
for(var frame=0;frame<1200;frame++)
{
token.ThrowIfCancellationRequested();
m.Frame();
// Other ROMs skip the first 650 frames outright, while the direct route skips frames for as long
// as 0xE201 is still 6.
if(!joySnes&&frame<650)continue;
if(joySnes&&m.Memory(0xE201)==6)continue;
if(m.Memory(0xE242)!=1||m.Memory(0xE243)!=1||m.Memory(0xE280)!=0)continue;
// The gameplay frame needs the room's tiles and a live hero on screen.
var screen=DecodeScreen2(m.Vram,m.VdpRegisters);
var tilePixels=0;
foreach(var p in screen)if(p>=2)tilePixels++;
// Register 5 times 0x80 gives the sprite attribute table address. For example, register 5 = 0x36
// gives 0x1B00. Sprite 0 counts as live when its Y byte is not 0xD0 and its colour nibble is
// non-zero.
var spriteY=(m.VdpRegisters[5]&0x7F)<<7;
var livePlayer=m.Vram[spriteY]!=0xD0&&(m.Vram[spriteY+3&0x3FFF]&0x0F)!=0;
// Indices 0 and 1 are excluded from the tile count, so more than 2000 pixels must show real
// colours.
if(tilePixels>2000&&livePlayer)return m;
}
throw new InvalidDataException(
"The cartridge did not reach a living player in stage 1 room 1 within the capture bound.");
}
public static (byte[] Vram,byte[] Registers) CaptureGameplay(byte[] rom)
{
var m=BootToGameplay(rom);
// The result is copied into newly allocated arrays, so the caller does not share buffers with the
// emulated machine.
var vram=new byte[m.Vram.Length];Array.Copy(m.Vram,vram,vram.Length);
var regs=new byte[m.VdpRegisters.Length];Array.Copy(m.VdpRegisters,regs,regs.Length);
return(vram,regs);
}
public static IReadOnlyList<(int Pose,byte[] Sprites)> CapturePlayerPoses(byte[] rom,
int frames=7200) => CaptureGameplayAssets(rom,frames).Poses;
public static (IReadOnlyList<(int Pose,byte[] Sprites)> Poses,byte[] Vram,
byte[] Registers) CaptureGameplayAssets(byte[] rom,int frames=7200)
{
ArgumentNullException.ThrowIfNull(rom);
var m=Boot(rom,TitleVariant.Japanese);
if(!WaitForScreen(m,20_000,int.MaxValue,1600,out _))
throw new InvalidDataException("the cartridge never drew the title screen");
TapUntilScreen(m,0,5000,6);
Tap(m,8,0);
for(var i=0;i<950;i++)
{
m.Frame();
// After frame 750, it waits for 0xE242 = 1 and 0xE280 = 0 and then lets 10 more frames settle. If
// that never happens, pose capture begins anyway after 950 frames.
if(i>=750&&m.Memory(0xE242)==1&&m.Memory(0xE280)==0)
{for(var j=0;j<10;j++)m.Frame();break;}
}
var poses=new Dictionary<int,byte[]>();
for(var frame=0;frame<frames;frame++)
{
// A 240-frame input cycle: bit 7 is held for phases 0–39, bit 4 for 40–74, bit 0 for 75–94 and bit
// 6 for 95–159, and nothing is held for 160–239.
var phase=frame%240;
var right=phase<40;var rightA=phase is>=40 and<75;var leftA=phase is>=75 and<95;
var jump=phase is>=95 and<160;
m.PressKey(8,7,right);m.PressKey(8,4,rightA);m.PressKey(8,0,leftA);m.PressKey(8,6,jump);
m.Frame();
if(m.Memory(0xE280)==4||m.Memory(0xE280)==5)continue;
// The byte at 0xE285 keys each pose, and only the first non-empty render of a pose is kept. The
// 32-pixel box is offset 8 left of 0xE284 and 16 above 0xE282.
var pose=m.Memory(0xE285);
if(poses.ContainsKey(pose))continue;
var sprites=RenderSpriteLayer(m,m.Memory(0xE284)-8,m.Memory(0xE282)-16,32);
if(sprites.All(p=>p==0))continue; // a blink/dissolve frame draws nothing
poses[pose]=sprites;
// The frame > 160 guard means every held-key phase has run at least once before early exit.
if(poses.Count>=7&&frame>160)break;
}
var vram=new byte[m.Vram.Length];Array.Copy(m.Vram,vram,vram.Length);
var regs=new byte[m.VdpRegisters.Length];Array.Copy(m.VdpRegisters,regs,regs.Length);
var sorted=poses.OrderBy(p=>p.Key).Select(p=>(p.Key,p.Value)).ToList();
return(sorted,vram,regs);
}
/// <summary>
/// Draws only the first four attribute entries into a box×box buffer, storing colour+1 so that 0
/// stays transparent. For example, colour 15 is stored as 16.
/// </summary>
static byte[] RenderSpriteLayer(Garmetix.MsxAudio.Extraction.MiniMsx machine,
int originX,int originY,int box)
{
var layer=new byte[box*box];
var reg=machine.VdpRegisters;
// Register 6 times 0x800 gives the pattern table, and register 1 bit 1 selects 16×16 sprites.
// Every VRAM index is masked to 14 bits to wrap in 16 KB.
var patterns=(reg[6]&7)<<11;
var attributes=(reg[5]&0x7F)<<7;
var doubled=(reg[1]&2)!=0;
// Drawing from sprite 3 down to sprite 0 means lower-numbered sprites overwrite higher ones where
// they overlap. A 0xD0 Y only skips that entry here.
for(var i=3;i>=0;i--) // Screen-2 attribute order: sprite 0 is frontmost
{
var y=machine.Vram[attributes+i*4&0x3FFF];
var x=machine.Vram[attributes+i*4+1&0x3FFF];
var raw=machine.Vram[attributes+i*4+2&0x3FFF];
var colour=machine.Vram[attributes+i*4+3&0x3FFF]&0x0F;
if(y==0xD0||colour==0)continue;
y++; // MSX sprite Y is biased by one line (Tms9918 renders Y+1)
var pattern=doubled?raw&0xFC:raw; // 16-pixel sprites ignore the two low pattern bits
// A 16×16 sprite is four 8×8 glyphs in column order. For example, part 1 is offset (0,8) and part
// 3 is offset (8,8).
for(var part=0;part<(doubled?4:1);part++)
{
var glyph=pattern+part;
for(var line=0;line<8;line++)
{
var mask=machine.Vram[patterns+glyph*8+line&0x3FFF];
for(var column=0;column<8;column++)
{
// Column 0 reads the most significant bit, so pixels run left to right from bit 7. Pixels outside
// the box are clipped.
if((mask>>7-column&1)==0)continue;
var px=x+(doubled?part/2*8:0)+column-originX;
var py=y+(doubled?part%2*8:0)+line-originY;
if(px<0||px>=box||py<0||py>=box)continue;
layer[py*box+px]=(byte)(colour+1);
}
}
}
}
return layer;
}
public static ScreenData CaptureStageIntro(byte[] rom)
{
ArgumentNullException.ThrowIfNull(rom);
// The digest-matched ROM returns the intro state from BootToIntro undecorated. Other ROMs need a
// screen of at least 15,000 lit pixels steady within 1200 frames after space. The brightest of the
// next 24 frames is then kept.
if(IsJoySnes(rom))return ScreenOf(BootToIntro(rom));
var machine=Boot(rom,TitleVariant.Japanese);
if(!WaitForScreen(machine,20_000,int.MaxValue,1600,out _))
throw new InvalidDataException("the cartridge never drew the title screen");
if(!TapUntilScreen(machine,0,5000,6))
throw new InvalidDataException("the cartridge never opened the start select screen");
Tap(machine,8,0); // SPACE
if(!WaitForScreen(machine,15_000,int.MaxValue,1200,out _))
throw new InvalidDataException("the cartridge never drew the pyramid intro");
return CaptureBestPhase(machine);
}
/// <summary>
/// Renders the Japanese and English title frames and the pyramid intro to
/// <paramref name="directory"/>/Screens. A file already on disk with content is kept.
/// </summary>
public static void WriteAll(byte[] rom,string directory,Action<string>? log=null,
CancellationToken token=default)
{
ArgumentNullException.ThrowIfNull(rom);
ArgumentNullException.ThrowIfNull(directory);
var target=Path.Combine(directory,"Screens");
Directory.CreateDirectory(target);
// Captures are lambdas, so the emulation runs only for files that are absent or empty.
foreach(var (name,capture) in new(string File,Func<ScreenData> Capture)[]
{
("title",()=>CaptureTitle(rom)),
("title_en",()=>CaptureTitle(rom,TitleVariant.English)),
("pyramid",()=>CaptureStageIntro(rom))})
{
token.ThrowIfCancellationRequested();
var path=Path.Combine(target,name+".bin");
if(File.Exists(path)&&new FileInfo(path).Length>0)continue;
log?.Invoke("screen "+name);
try
{
var screen=capture();
File.WriteAllBytes(path,ScreenAssembler.Encode(
screen.Width,screen.Height,screen.Palette,screen.Indices));
}
catch(InvalidDataException error)
{
log?.Invoke("screen "+name+": skipped ("+error.Message+")");
Console.WriteLine("[RomScreens] "+name+": "+error.Message);
throw;
}
}
Msx1SupplementalScreens.Write(rom,directory,log,token);
}
static Garmetix.MsxAudio.Extraction.MiniMsx Boot(byte[] rom,TitleVariant variant)
{
var m=CartridgeMachines.Create(rom);
// The title variant is chosen only through the BIOS byte at 0x2B, set before booting.
m.SetBiosByte(0x2B,variant==TitleVariant.Japanese?(byte)0:(byte)0xC9);
if(!m.Boot()) throw new InvalidDataException("the ROM did not boot");
return m;
}
/// <summary>
/// Compares the uppercase hexadecimal SHA-1 of the whole ROM image with a fixed digest.
/// </summary>
static bool IsJoySnes(byte[] rom)=>Convert.ToHexString(SHA1.HashData(rom))=="7F6C5EC94D35981547A277C308EA9C2D2AB92E0F";
static ScreenData ScreenOf(Garmetix.MsxAudio.Extraction.MiniMsx machine)=>
new(Width,Height,false,TmsPalette,DecodeScreen2(machine.Vram,machine.VdpRegisters));
static int LitPixels(byte[] screen)
{
var lit=0;
foreach(var pixel in screen)if(pixel!=0)lit++;
return lit;
}
/// <summary>
/// Counts over a's length. Callers pass two decodes of the same screen size.
/// </summary>
static int ChangedPixels(byte[] a,byte[] b)
{
var changed=0;
for(var i=0;i<a.Length;i++)if(a[i]!=b[i])changed++;
return changed;
}
/// <summary>Frames until a screen with between <paramref name="minLit"/> and
/// <paramref name="maxLit"/> foreground pixels has stayed nearly unchanged for 120
/// consecutive frames.</summary>
static bool WaitForScreen(Garmetix.MsxAudio.Extraction.MiniMsx machine,int minLit,
int maxLit,int maxFrames,out int frame)
{
const int SettleTolerance=300;
const int SettleFrames=120;
var previous=DecodeScreen2(machine.Vram,machine.VdpRegisters);
var steady=0;
for(frame=0;frame<maxFrames;frame++)
{
machine.Frame();
var current=DecodeScreen2(machine.Vram,machine.VdpRegisters);
// Any frame with more than 300 changed pixels resets the run. Once the run reaches 120, each
// further steady frame rechecks the lit range until it fits or maxFrames ends.
steady=ChangedPixels(current,previous)<=SettleTolerance?steady+1:0;
previous=current;
if(steady>=SettleFrames)
{
var lit=LitPixels(current);
if(lit>=minLit&&lit<=maxLit)return true;
}
}
return false;
}
/// <summary>Number of frames observed when picking the phase of a fading screen.</summary>
const int BestPhaseFrames=24;
static ScreenData CaptureBestPhase(Garmetix.MsxAudio.Extraction.MiniMsx machine)=>CapturePhase(machine,false);
static ScreenData CaptureWithoutCursor(Garmetix.MsxAudio.Extraction.MiniMsx machine)=>CapturePhase(machine,true);
/// <param name="fewest">
/// <c>true</c> keeps the frame with the fewest lit pixels, <c>false</c> the one with the most.
/// </param>
static ScreenData CapturePhase(Garmetix.MsxAudio.Extraction.MiniMsx machine,bool fewest)
{
var frame=DecodeScreen2(machine.Vram,machine.VdpRegisters);
var best=LitPixels(frame);
for(var i=0;i<BestPhaseFrames;i++)
{
machine.Frame();
var current=DecodeScreen2(machine.Vram,machine.VdpRegisters);
var lit=LitPixels(current);
if(fewest?lit<best:lit>best){frame=current;best=lit;}
}
return new(Width,Height,false,TmsPalette,frame);
}
/// <summary>
/// One tap takes 10 frames: 6 frames held, then 4 frames released.
/// </summary>
static void Tap(Garmetix.MsxAudio.Extraction.MiniMsx machine,int row,int bit)
{
machine.PressKey(row,bit,true);
for(var i=0;i<6;i++)machine.Frame();
machine.PressKey(row,bit,false);
for(var i=0;i<4;i++)machine.Frame();
}
/// <summary>Taps the space bar until a screen with the given foreground footprint appears.</summary>
static bool TapUntilScreen(Garmetix.MsxAudio.Extraction.MiniMsx machine,int minLit,int maxLit,int attempts)
{
// Each attempt idles 60 frames, taps space, then allows up to 400 frames for a matching steady
// screen.
for(var attempt=0;attempt<attempts;attempt++)
{
for(var settle=0;settle<60;settle++)machine.Frame();
Tap(machine,SpaceRow,SpaceBit);
if(WaitForScreen(machine,minLit,maxLit,400,out _))return true;
}
return false;
}
/// <summary>
/// Sixteen entries, indexed by the colour values DecodeScreen2 produces, each made fully opaque
/// with alpha 255.
/// </summary>
static ScreenColor[] BuildTmsPalette()
{
var colourData=new(byte Red,byte Green,byte Blue)[]
{(0,0,0),(0,0,0),(33,200,66),(94,220,120),(84,85,237),(125,118,252),(212,82,77),(66,235,245),(252,85,84),(255,121,120),(212,193,84),(230,206,128),(33,176,59),(201,91,186),(204,204,204),(255,255,255)};
var palette=new ScreenColor[colourData.Length];
for(var index=0;index<palette.Length;index++)palette[index]=new(colourData[index].Red,colourData[index].Green,colourData[index].Blue,255);
return palette;
}
public static readonly ScreenColor[] TmsPalette=BuildTmsPalette();
}
