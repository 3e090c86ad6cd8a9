/*
 * Lists the level templates the editor can start from: three fixed variants, each kept only when
 * RomContent reports it available and paired with the level directory RomContent gives for that
 * variant.
 */
using System.Collections.Generic;
using System.Linq;

using KingsValley.Engine.Assets;

namespace KingsValley.Engine.Scenes;

public sealed record EditorTemplateSource(string Variant, string Label, int StageCount, string Directory);

public static class EditorTemplateCatalog
{
    /// <summary>
    /// Builds a new list on each call in the array's fixed order; the list is empty when no variant
    /// is available.
    /// </summary>
    public static IReadOnlyList<EditorTemplateSource> Available() =>
        [.. new[]
            {
                ("msx1", "MSX1 / Original", 60),
                ("msx2", "MSX2 / Original", 60),
                ("msx2-contest", "MSX2 / Contest", 20)
            }
            .Where((source) => RomContent.IsVariantAvailable(source.Item1))
            .Select((source) =>
                new EditorTemplateSource(source.Item1, source.Item2, source.Item3, RomContent.LevelsForVariant(source.Item1)))];
}
