/*
 * Runs the built program with no start scene and no content written, and expects exit code 0 on
 * the setup screen without an audio package.
 */
namespace KingsValley.Tests.Program;

[Collection(ProgramCollection.Name)]
public sealed class ProgramStartTests
{
    [Fact]
    public void WithoutACartridgeTheProgramOpensTheSetupScreen()
    {
        using var game = new GameProcess();
        var result = game.Run(startScene: null);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("[Nez] scene: FirstRunScene", result.Log);
        Assert.Contains("no current audio package", result.Log);
        Assert.True(result.ScreenshotHasDetail);
    }
}
