/*
 * Decides whether a tiling or shading pattern is shown to draw no text, and checks a repaired
 * PDF's embedded TrueType fonts. PdfFontFreePattern.Validate returns normally only for a shading
 * pattern with a valid shading type, or a colored tiling pattern whose content uses nothing but q,
 * Q, cm and image Do operators; anything else throws NotSupportedException. VerifyPrograms rescans
 * the repaired document and requires each repaired font program to be stored byte for byte.
 * ValidateWidths compares a simple font's Widths array with the program's advance widths, and
 * ValidatePaths normalizes and guards the request's input and output paths.
 */
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace OfficePdfTool.Pdf;

internal static class PdfFontFreePattern
{
    public static void Validate(PdfDictionary pattern)
    {
        // An ExtGState entry on the pattern is rejected before any other test, whichever pattern
        // type follows.
        if (pattern.Elements.ContainsKey("/ExtGState")) Reject();
        if (pattern.Elements.GetInteger("/PatternType") == 2)
        {
            // The Shading entry may be an indirect reference, so it is resolved first; a missing
            // or non-dictionary value gives null and is rejected.
            PdfDictionary? definition = PdfFontRepairService.Resolve(pattern.Elements["/Shading"]) as PdfDictionary;
            if (definition is null || definition.Elements.GetInteger("/ShadingType") is < 1 or > 7) Reject();
            return;
        }
        // Only PaintType 1 with its own content stream can get past this line. Reject always
        // throws, so the null-forgiving Stream access below cannot see null.
        if (pattern.Elements.GetInteger("/PatternType") != 1 || pattern.Elements.GetInteger("/PaintType") != 1 || pattern.Stream is null) Reject();
        int depth = 0;
        CSequence sequence = PdfUsedGlyphInspector.ReadContent(pattern.Stream!.UnfilteredValue);
        // Content longer than 10,000 parsed objects is rejected instead of being walked.
        if (sequence.Count > 10_000) Reject();
        foreach (CObject item in sequence)
        {
            // Operand-only or other non-operator objects count as unproven content.
            if (item is not COperator op) { Reject(); return; }
            switch (op.Name)
            {
                // The q and Q operators must take no operands, and depth counts open saves. For
                // example, in "q Q Q" the second Q meets depth 0 and is rejected.
                case "q": if (op.Operands.Count != 0) goto default; depth++; break;
                case "Q": if (op.Operands.Count != 0 || depth == 0) goto default; depth--; break;
                case "cm":
                    // A cm matrix needs exactly six integer or finite real operands; NaN or
                    // infinity goes to default and is rejected.
                    if (op.Operands.Count != 6 || !op.Operands.All(value => value is CInteger || value is CReal real && double.IsFinite(real.Value))) goto default;
                    break;
                case "Do":
                    if (op.Operands.Count != 1 || op.Operands[0] is not CName name) goto default;
                    // The name is looked up only in the pattern's own Resources/XObject
                    // dictionary. A form XObject, a missing entry or an image without a stream is
                    // rejected.
                    PdfDictionary? resources = PdfFontRepairService.Resolve(pattern.Elements["/Resources"]) as PdfDictionary;
                    PdfDictionary? xObjects = PdfFontRepairService.Resolve(resources?.Elements["/XObject"]) as PdfDictionary;
                    PdfDictionary? image = PdfFontRepairService.Resolve(xObjects?.Elements[name.Name]) as PdfDictionary;
                    if (image?.Elements.GetName("/Subtype") != "/Image" || image.Stream is null) Reject();
                    break;
                default: Reject(); break;
            }
        }
        // Unbalanced saves, such as "q q Q", leave depth at 1 and are rejected.
        if (depth != 0) Reject();
    }

    private static void Reject() => throw new NotSupportedException(
        "Pattern content is not proven font-free; conservative width checks retained.");
}

public sealed partial class PdfFontRepairService : IPdfFontRepairService
{
    private readonly IInstalledFontResolver _resolver;
    public PdfFontRepairService(IInstalledFontResolver resolver) => _resolver = resolver;

    /// <summary>
    /// Keys of programs are descriptor ids. Each must still be bound to at least one font after the
    /// "repaired" scan.
    /// </summary>
    private static void VerifyPrograms(PdfDocument document, IReadOnlyDictionary<string, SfntFontFile> programs)
    {
        var bindings = new Dictionary<string, PdfFontBinding>(StringComparer.Ordinal);
        FontResourceScanResult scan = PdfFontResourceScanner.ScanDocument(document, "repaired", bindings);
        foreach ((string descriptorId, SfntFontFile program) in programs)
        {
            FontInspectionResult[] owners = scan.Fonts
                .Where(font => bindings[font.ObjectId].DescriptorId == descriptorId).ToArray();
            if (owners.Length == 0) throw new InvalidDataException(
                $"Repaired descriptor {descriptorId} is no longer reachable.");
            foreach (FontInspectionResult font in owners)
            {
                PdfDictionary? stream = Resolve(bindings[font.ObjectId].Descriptor.Elements["/FontFile2"]) as PdfDictionary;
                // Length1 must equal the program length and the decoded FontFile2 bytes must match
                // exactly. Otherwise the repair did not survive serialization.
                if (stream?.Stream is null || Integer(stream.Elements["/Length1"]) != program.Program.Length ||
                    !stream.Stream.UnfilteredValue.AsSpan().SequenceEqual(program.Program.Span))
                    throw new InvalidDataException(
                        $"Full TrueType program or Length1 did not survive serialization for {font.BaseFontName}.");
            }
        }
    }

    private static void ValidateWidths(PdfDictionary font, SfntFontFile program, IReadOnlySet<int>? used)
    {
        int? first = Integer(font.Elements["/FirstChar"]), last = Integer(font.Elements["/LastChar"]);
        // Codes must fit one byte, and Widths must hold one entry per code. For example, FirstChar
        // 32 and LastChar 126 need 95 widths.
        if (first is null or < 0 or > 255 || last is null or < 0 or > 255 || first > last ||
            Resolve(font.Elements["/Widths"]) is not PdfArray widths ||
            widths.Elements.Count != last.Value - first.Value + 1)
            throw new NotSupportedException("Invalid FirstChar/LastChar/Widths for a simple TrueType font.");
        int compared = 0;
        List<FontWidthMismatch> mismatches = [];
        // Any used code outside the declared range fails before any width is read.
        if (used?.Any(code => code < first.Value || code > last.Value) == true)
            throw new NotSupportedException("Used character lies outside FirstChar/LastChar/Widths.");
        for (int i = 0; i < widths.Elements.Count; i++)
        {
            if (Number(widths.Elements[i]) is not { } width || !double.IsFinite(width) || width < 0)
                throw new NotSupportedException("Invalid PDF font width.");
            int code = first.Value + i;
            // With a non-empty used set, only used codes are checked. Without one, zero widths are
            // treated as unused slots.
            if (used is { Count: > 0 } ? !used.Contains(code) : width == 0) continue; // empty slots are not claims
            int? unicode = WinAnsiUnicode(code);
            if (unicode is null) throw new NotSupportedException(
                $"WinAnsi character code {code} has no supported Unicode mapping.");
            double actual = program.AdvanceWidth(unicode.Value);
            // A difference of up to one unit is tolerated. For example, 500 against an advance of
            // 500.8 passes, while 502 is recorded as a mismatch.
            if (Math.Abs(actual - width) > 1.0)
                mismatches.Add(new FontWidthMismatch(code, unicode.Value, width, actual));
            compared++;
        }
        // All mismatches are gathered first, so the exception reports every differing code at
        // once.
        if (compared == 0) throw new NotSupportedException("No nonzero PDF widths are available to verify font compatibility.");
        if (mismatches.Count > 0)
            throw new WidthMismatchException(mismatches);
    }

    /// <summary>
    /// Codes below 32 and code 127 map to null. Codes 128 to 159 go through the table, where '\0'
    /// entries give null, and the rest map to themselves, so 65 gives 65.
    /// </summary>
    internal static int? WinAnsiUnicode(int code) => code is >= 32 and not 127 ? code is >= 128 and <= 159
        ? "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ"[code - 128] switch { '\0' => null, char c => c } : code : null;

    /// <summary>
    /// Only one level of indirection is unwrapped.
    /// </summary>
    internal static PdfItem? Resolve(PdfItem? value) => value is PdfReference reference ? reference.Value : value;
    /// <summary>
    /// Indirect dictionaries give ids such as "12 0 R", while every direct dictionary shares the id
    /// "direct".
    /// </summary>
    internal static string ObjectId(PdfDictionary dictionary) => dictionary.Reference is null ? "direct" :
        FormattableString.Invariant($"{dictionary.Reference.ObjectID.ObjectNumber} {dictionary.Reference.ObjectID.GenerationNumber} R");
    private static string? Name(PdfDictionary dictionary, string key) => (Resolve(dictionary.Elements[key]) as PdfName)?.Value;
    private static int? Integer(PdfItem? value) => Resolve(value) switch { PdfInteger i => i.Value, PdfIntegerObject o => o.Value, _ => null };
    private static double? Number(PdfItem? value) => Resolve(value) switch { PdfInteger i => i.Value, PdfIntegerObject o => o.Value, PdfReal r => r.Value, PdfRealObject o => o.Value, _ => null };
    /// <summary>
    /// Lists the exception types treated as expected failures, such as invalid input or unsupported
    /// content.
    /// </summary>
    private static bool IsExpected(Exception exception) => exception is IOException or InvalidDataException or
        UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException or
        PdfSharp.Pdf.IO.PdfReaderException or NotImplementedException;

    private sealed partial class WidthMismatchException : NotSupportedException
    {
        public IReadOnlyList<FontWidthMismatch> Mismatches { get; }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure. It returns a copy with both paths made
    /// absolute.
    /// </summary>
    private static FontRepairRequest ValidatePaths(FontRepairRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InputPath) || string.IsNullOrWhiteSpace(request.OutputPath)) throw new ArgumentException("Input and output PDF paths are required.");
        string input = Path.GetFullPath(request.InputPath), output = Path.GetFullPath(request.OutputPath);
        if (!Path.GetExtension(input).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(output).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Input and output must have .pdf extensions.");
        // Paths are compared case-insensitively, so a copy onto the same file differing only in
        // case is still refused.
        if (input.Equals(output, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The source PDF cannot be overwritten, even with --overwrite.");
        if (!File.Exists(input)) throw new ArgumentException("Input PDF does not exist: " + input);
        if (!Directory.Exists(Path.GetDirectoryName(output)) || Directory.Exists(output))
            throw new ArgumentException("Output must name a file in an existing directory.");
        // Only the file name is compared, so these two names are refused in any directory.
        if (Path.GetFileName(output).Equals("A4_twopages.pdf", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(output).Equals("A4_fourpages.pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Golden reference PDFs cannot be overwritten.");
        if (File.Exists(output) && !request.Overwrite) throw new ArgumentException("Output already exists. Use --overwrite to replace it.");
        return request with { InputPath = input, OutputPath = output };
    }
}
