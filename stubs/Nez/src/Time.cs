// Stand-in for the Nez framework (Time): frame time taken from the GameTime passed to Core.Update.
using Microsoft.Xna.Framework;

namespace Nez;

public static class Time
{
    /// <summary>Seconds elapsed in this frame.</summary>
    public static float DeltaTime { get; private set; }

    /// <summary>Goes up by one every update.</summary>
    public static uint FrameCount { get; private set; }

    internal static void Update(GameTime gameTime)
    {
        DeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        FrameCount++;
    }
}
