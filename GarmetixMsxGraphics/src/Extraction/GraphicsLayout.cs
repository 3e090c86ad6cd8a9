/*
 * Builds the Graphics directory path for one game variant under the full collection root,
 * rejecting identifiers outside a narrow character set.
 */
namespace Garmetix.MsxGraphics.Extraction;

/// <summary>Defines the reviewed per-game and per-variant source-graphics directory convention.</summary>
public static class GraphicsLayout
{
    public static string GetRoot(string collectionRoot, string gameId, string variant)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionRoot);
        ValidateId(gameId, nameof(gameId));
        ValidateId(variant, nameof(variant));

        return Path.Combine(Path.GetFullPath(collectionRoot), gameId, variant, "Graphics");
    }

    private static void ValidateId(string id, string parameter)
    {
        // Only lowercase ASCII letters, digits, '_' and '-' pass, and the id cannot start with '-'
        // or '_'. So "msx2-a" passes, "Game", "-x" and ".." fail, and each id stays one path
        // segment.
        if (string.IsNullOrEmpty(id) || !id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-') || id[0] is '-' or '_')
            throw new ArgumentException("Use a lowercase identifier containing letters, digits, hyphens or underscores.", parameter);
    }
}
