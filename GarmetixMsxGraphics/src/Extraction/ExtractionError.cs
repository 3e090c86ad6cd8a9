/*
 * Maps an exception to a short user-facing message by its type, passing through the messages of
 * InvalidDataException and NotSupportedException unchanged.
 */
using System.Text.Json;

namespace Garmetix.MsxGraphics.Extraction;

/// <summary>Translates local extraction failures into actionable messages.</summary>
public static class ExtractionError
{
    /// <summary>
    /// Arms are tried in order, so the IOException subtypes above must stay ahead of IOException.
    /// ArgumentException also catches its null and out-of-range subtypes.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        FileNotFoundException => "A required file is missing.",
        DirectoryNotFoundException => "A required directory is missing.",
        UnauthorizedAccessException => "Access to an extraction file was denied.",
        EndOfStreamException => "The source file ended before its expected payload.",
        JsonException => "The JSON content is malformed or has an unexpected structure.",
        InvalidDataException => error.Message,
        NotSupportedException => error.Message,
        OperationCanceledException => "The extraction was cancelled.",
        ArgumentException => "Source values, dimensions or bounds are invalid.",
        IOException => "An extraction file could not be read or written.",
        _ => $"Component processing failed ({error.GetType().Name})."
    };
}
