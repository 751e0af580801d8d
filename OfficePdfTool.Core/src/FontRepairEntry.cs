/*
 * Immutable result records: each repair entry carries one font object's resolution, disposition
 * and detail, plus the characters the document uses from that font and any width mismatches found
 * against the installed font.
 */
namespace OfficePdfTool.Core;

public sealed record FontResolution(
    string PdfFontName,
    InstalledFontIdentity? Font,
    string? MatchMethod,
    string? Error)
{
    /// <summary>
    /// A resolution counts as successful only when a font was found and no error was recorded, so a
    /// found font with an error still fails.
    /// </summary>
    public bool Success => Font is not null && Error is null;
    public FontResolutionIssue Issue { get; init; }
    public FontIdentityNameKind NameKind { get; init; }
}

public sealed record FontEmbeddingPermission(bool Allowed, string Description);

public sealed record FontWidthMismatch(
    int CharacterCode,
    int UnicodeCodePoint,
    double PdfWidth,
    double InstalledWidth)
{
    /// <summary>
    /// Invariant formatting keeps the text culture-independent; for example, code 65 with code
    /// point 0x41 prints as "U+0041", and R prints widths in round-trip form.
    /// </summary>
    public string Description =>
        FormattableString.Invariant($"character code {CharacterCode} (U+{UnicodeCodePoint:X4}): PDF {PdfWidth:R}, installed {InstalledWidth:R}, tolerance 1 PDF font unit");
}

public sealed record PdfCharacterUsage(
    int CharacterCode,
    int? UnicodeCodePoint,
    int Occurrences,
    IReadOnlyList<int> Pages);

public sealed record FontRepairEntry(
    string FontObjectId,
    string? DescriptorObjectId,
    string PdfFontName,
    FontRepairDisposition Disposition,
    FontResolution Resolution,
    string Detail)
{
    public FontRepairIssue Issue { get; init; }
    public string? OutputFontObjectId { get; init; }
    /// <summary>
    /// These empty-array defaults keep the lists non-null when an initializer leaves them unset.
    /// </summary>
    public IReadOnlyList<FontWidthMismatch> WidthMismatches { get; init; } = Array.Empty<FontWidthMismatch>();

    public bool GlyphUsageComplete { get; init; }
    public string? GlyphUsageError { get; init; }
    public IReadOnlyList<PdfCharacterUsage> UsedCharacters { get; init; } = Array.Empty<PdfCharacterUsage>();
    public IReadOnlyList<FontWidthMismatch> IncompatibleUsedGlyphs { get; init; } = Array.Empty<FontWidthMismatch>();
}
