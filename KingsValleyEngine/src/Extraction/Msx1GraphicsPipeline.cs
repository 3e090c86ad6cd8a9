/*
 * Runs four MSX1 extraction stages in order through the caller's step callback, passing each
 * stage's label and body. Room dumps go to the Levels subfolder of destination, and both room
 * outputs stop at the context's stage limit.
 */
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Graphics;

namespace KingsValley.Engine.Extraction;

/// <summary>Accurate MSX1 Vick room/mechanism restoration.</summary>
internal static class Msx1GraphicsPipeline
{
    public static void Extract(GraphicsExtractionContext context, string destination,
        Action<string, Action> step, Action<string> log, CancellationToken token)
    {
        step("msx1 screens", () => RomScreens.WriteAll(context.Rom, destination, log, token));
        step("msx1 rooms", () =>
        {
            RomRoomDumps.WriteAll(context.Rom, Path.Combine(destination, "Levels"), destination, log,
                token, context.StageLimit);
            Msx1EditorBackgrounds.Write(context.Rom, destination, context.StageLimit, token);
        });
        step("msx1 mechanisms", () => Msx1MechanismFrames.Write(context.Rom, destination, log, token));
        step("msx1 atlas", () => RomSpriteAtlas.Build(
            context.Rom, destination, log, force: false, poseFrames: 7200, token));
    }
}
