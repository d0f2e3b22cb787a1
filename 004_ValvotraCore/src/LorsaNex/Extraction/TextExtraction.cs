namespace LorsaNex.Extraction;

/// <summary>A plain text plus whether a present-but-textless result was read or is only waiting on a pass.</summary>
internal readonly record struct TextExtraction(TextExtractionOutcome Outcome, string? Text)
{
    internal static TextExtraction FromText(string text) => new(TextExtractionOutcome.Text, text);
    /// <summary>
    /// Each access builds a new value; NoText and Unreadable always carry null text.
    /// </summary>
    internal static TextExtraction NoText => new(TextExtractionOutcome.NoText, null);
    internal static TextExtraction Unreadable => new(TextExtractionOutcome.Unreadable, null);
    internal static TextExtraction Adiado => new(TextExtractionOutcome.Adiado, null);
}
