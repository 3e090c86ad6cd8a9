/*
 * Covers the level editor's validation report and LevelDocument files. The tests check saving and
 * loading with the name and variant kept, loading plain stage JSON, refusing writes under
 * protected folders, and refusing invalid JSON without touching an earlier save.
 */
using KingsValley.Core.Stages;

namespace KingsValley.Tests.Core;

public class LevelEditorTests
{
    [Fact]
    public void CheckListsWhatBlocksATestRunFirst()
    {
        Assert.Empty(LevelValidator.Check(StageSessionTests.LedgeStage()));

        // Builds a stage that gives five issues: errors before warnings, each with a room and
        // pixel position. Two of them sit at the start (0, 8), and the last one sits at the coffin
        // (0, 160).
        var issues = LevelValidator.Check(new StageJson().Room(0, 0)
            .Start(1, 0, 8).Exit(5, 208, 80)
            .Item(ItemKind.Knife, 4, 64, 160).Coffin(EnemyKind.Mummy, 1, 0, 160).Load());

        Assert.Equal(
            [(LevelIssueSeverity.Error, 1, 0, 8), (LevelIssueSeverity.Error, 1, 0, 0), (LevelIssueSeverity.Error, 1, 0, 8),
             (LevelIssueSeverity.Warning, 1, 0, 0), (LevelIssueSeverity.Warning, 1, 0, 160)],
            issues.Select(issue => (issue.Severity, issue.Room, issue.X, issue.Y)));
        Assert.Contains("inside a wall", issues[0].Message);
        Assert.Contains("exit door", issues[1].Message);
        Assert.Contains("soul stones", issues[2].Message);
        Assert.Contains("room 04", issues[3].Message);
    }

    [Fact]
    public void ALevelFileKeepsItsNameAndVariantAndStaysOutOfProtectedFolders()
    {
        string folder = Directory.CreateTempSubdirectory("kv-level-").FullName;
        try
        {
            string json = new StageJson(4).Room(0, 0).SoulStone(1, 200, 160).Build();
            string path = Path.Combine(folder, "Recovery", "level.kv2level");
            string[] protectedRoots = [Path.Combine(folder, "Content", "Rom")];

            new LevelDocument("My level", "msx1", json).Save(path, protectedRoots);
            // Loading with the current variant msx2 still keeps the saved msx1.
            var loaded = LevelDocument.Load(path, "msx2");
            Assert.Equal(("My level", "msx1"), (loaded.Name, loaded.Variant));
            Assert.Equal(StageLoader.Parse(json).SoulStones, StageLoader.Parse(loaded.Json).SoulStones);

            // Plain stage JSON takes the file name and the current variant.
            File.WriteAllText(Path.Combine(folder, "custom_stage_01.json"), json);
            // For plain JSON, the name is the file name without its extension.
            var slot = LevelDocument.Load(Path.Combine(folder, "custom_stage_01.json"), "msx2");
            Assert.Equal(("custom_stage_01", "msx2"), (slot.Name, slot.Variant));

            // Differs from the protected root only in letter case and is still refused. Nothing is
            // written.
            string blocked = Path.Combine(folder, "content", "ROM", "stage01.json");
            Assert.Throws<InvalidOperationException>(() => loaded.Save(blocked, protectedRoots));
            Assert.False(File.Exists(blocked));
            // Invalid JSON is refused before the earlier save is replaced, and no extra file is
            // left next to it.
            Assert.Throws<InvalidDataException>(() => (loaded with { Json = "{}" }).Save(path, protectedRoots));
            Assert.Equal("My level", LevelDocument.Load(path, "msx2").Name);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
