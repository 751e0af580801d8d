/*
 * Describes one planned font replacement for a PDF font run and works out which face name replaces
 * it. The flags pick one of three paths, checked in this order: an explicit metafile face with the
 * style written into the family, an approved fallback family looked up by the target code point
 * for targeted symbols, or plain Times New Roman. The face name then adds a style word where
 * needed. Restricted source characters narrow which text segments a candidate applies to.
 */
namespace OfficePdfTool.Core;

/// <summary>
/// With RestrictedSourceCharacters "ab", MatchesSourceText accepts "a b" but rejects " " (nothing
/// restricted) and "ac" (stray character); an empty restriction accepts any text. ReplacementFamily
/// throws NotSupportedException when no fallback exists, so ReplacementFace and IsAlreadyTarget
/// throw too.
/// </summary>
public sealed record FontSubstitutionCandidate(
    string PdfFontName,
    string SourceFamily,
    OfficeFontStyle Style,
    IReadOnlyList<int> OriginalPdfPages,
    string Reason)
{
    /// <summary>Permit fixed-family replacement of regular/bold/italic faces.</summary>
    public bool AllowStyleSubstitution { get; init; }

    /// <summary>Select the exact face required by a metafile glyph description.</summary>
    public bool UseExplicitMetafileFace { get; init; }

    /// <summary>Only these source characters may be replaced when an exclusion applies.</summary>
    public string RestrictedSourceCharacters { get; init; } = "";

    /// <summary>Match one source segment without changing other symbols in the same font run.</summary>
    public bool MatchesSourceText(string text)
        => RestrictedSourceCharacters.Length == 0
            || (text.Any(character => RestrictedSourceCharacters.Contains(character))
                && text.All(character => character == ' ' || RestrictedSourceCharacters.Contains(character)));

    /// <summary>True for glyph identities that must use an approved family rather than Times New Roman.</summary>
    public bool IsTargetedSymbol { get; init; }

    /// <summary>Exact Unicode code point of the targeted glyph; defaults to U+00D7.</summary>
    public int TargetUnicodeCodePoint { get; init; } = 0x00D7;

    /// <summary>Actual Unicode character represented by the source font glyph.</summary>
    public string TargetCharacter =>
        char.ConvertFromUtf32(TargetUnicodeCodePoint);

    /// <summary>English-visible identity for a named glyph or restricted exception.</summary>
    public string GlyphLabel =>
        RestrictedSourceCharacters.Length > 0
            ? string.Join(", ", RestrictedSourceCharacters.Select(
                character => FormattableString.Invariant($"U+{(int)character:X4} {character}")))
            : FormattableString.Invariant($"U+{TargetUnicodeCodePoint:X4} {TargetCharacter}");

    /// <summary>
    /// Replacement family: the styled Times New Roman face for metafile glyphs,
    /// an approved fallback for targeted symbols, otherwise Times New Roman.
    /// </summary>
    public string ReplacementFamily =>
        UseExplicitMetafileFace
            ? "Times New Roman" + StyleSuffix
            : IsTargetedSymbol
                ? IncompatibleGlyphFallback.FontFamily(TargetUnicodeCodePoint) ??
                    throw new NotSupportedException(
                        "No approved fallback for the incompatible glyph.")
                : "Times New Roman";

    /// <summary>Exact Windows face name consumed by LibreOffice.</summary>
    public string ReplacementFace
        => ReplacementFamily + (UseExplicitMetafileFace || ReplacementFamily == "Cambria Math"
            ? ""
            : Style switch
            {
                OfficeFontStyle.Bold => " Bold",
                OfficeFontStyle.Italic => " Italic",
                OfficeFontStyle.BoldItalic => " Bold Italic",
                _ => " Regular"
            });

    /// <summary>
    /// Unlike ReplacementFace, Regular maps to an empty suffix, and ReplacementFace adds nothing
    /// for metafile faces, so no style word appears twice. For example, Bold metafile gives "Times
    /// New Roman Bold", and Regular metafile gives "Times New Roman", while the Regular default
    /// path gives "Times New Roman Regular".
    /// </summary>
    private string StyleSuffix => Style switch
    {
        OfficeFontStyle.Bold => " Bold",
        OfficeFontStyle.Italic => " Italic",
        OfficeFontStyle.BoldItalic => " Bold Italic",
        _ => ""
    };

    /// <summary>True when the source already uses the replacement family.</summary>
    public bool IsAlreadyTarget =>
        OfficeFontSubstitutionPlanner.SameFamily(SourceFamily, ReplacementFamily);
}
