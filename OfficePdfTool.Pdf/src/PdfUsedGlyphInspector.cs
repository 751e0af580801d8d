/*
 * Walks a PDF's page tree and interprets each page's content stream, annotation normal appearances
 * and nested Form XObjects, recording for each non-Type0 font which byte codes text operators
 * show, how often, and on which pages. Read drives the traversal, Execute interprets operators
 * while tracking the current font, and Form and Show feed one usage map keyed by font dictionary
 * identity. Any construct the code cannot account for throws, and Read catches the listed
 * exception types to mark the result incomplete with a message. Characters then reports a font's
 * codes in order, adding a WinAnsi Unicode value where the font allows it.
 */
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace OfficePdfTool.Pdf;

internal sealed class PdfUsedGlyphInspector
{
    /// <summary>
    /// Stays true unless Read catches one of its listed exceptions, so callers should check it
    /// before relying on Characters.
    /// </summary>
    public bool Complete { get; private set; } = true;

    /// <summary>
    /// Null while Complete is true; otherwise the caught exception's message behind a fixed prefix.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Compared by reference, so two fonts with identical contents stay separate; the inner map
    /// goes from byte code to show count and the set of 1-based page numbers.
    /// </summary>
    private readonly Dictionary<PdfDictionary, Dictionary<int, (int Count, HashSet<int> Pages)>> usage =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Form XObjects currently on the execution path, used by Form to reject a form that reaches
    /// itself again.
    /// </summary>
    private readonly HashSet<PdfDictionary> active = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Shared by every stream of one Read, so the limit in Execute bounds the whole document rather
    /// than one page.
    /// </summary>
    private int operations;

    /// <summary>
    /// Any listed exception ends the walk early; usage recorded before it stays in the map, but
    /// Complete is then false.
    /// </summary>
    public static PdfUsedGlyphInspector Read(PdfDocument document)
    {
        var result = new PdfUsedGlyphInspector();
        try
        {
            // A node reached twice throws, whether through a cycle or through two parents sharing
            // it.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            var page = 0;
            Visit(Dict(document.Internals.Catalog.Elements["/Pages"])
                ?? throw new InvalidDataException("Missing page tree."), null, 0);
            // Each node's own /Resources replaces the inherited dictionary as a whole; categories
            // are not merged.
            void Visit(PdfDictionary node, PdfDictionary? inherited, int depth)
            {
                if (depth > 128 || !seen.Add(node))
                {
                    throw new InvalidDataException("Cyclic/deep page tree in glyph usage inspection.");
                }
                var resources = Dict(node.Elements["/Resources"]) ?? inherited;
                if (node.Elements.GetName("/Type") == "/Page")
                {
                    // The pre-increment numbers pages from 1 in tree order.
                    result.Execute(ContentBytes(node.Elements["/Contents"]), resources, null, ++page, depth);
                    if (Resolve(node.Elements["/Annots"]) is PdfArray annotations)
                    {
                        foreach (var item in annotations.Elements)
                        {
                            var annotation = Dict(item) ?? throw new InvalidDataException("Invalid annotation.");
                            // An annotation without /AP adds nothing.
                            var ap = Dict(annotation.Elements["/AP"]);
                            if (ap is not null)
                            {
                                var normal = Dict(ap.Elements["/N"]) ?? throw new NotSupportedException(
                                    "Annotation appearance usage is unknown.");
                                // A normal appearance that is not a stream is a dictionary of
                                // states, so the state named by /AS is chosen; if no entry
                                // matches, inspection stops.
                                if (normal.Stream is null)
                                {
                                    normal = Dict(normal.Elements[annotation.Elements.GetName("/AS")])
                                        ?? throw new NotSupportedException("Annotation appearance state is unknown.");
                                }
                                // The page's resources are the fallback for an appearance form
                                // that has none of its own.
                                result.Form(normal, resources, null, page, depth);
                            }
                        }
                    }
                    return;
                }
                // Any node whose /Type is not /Page is handled as an intermediate node and must
                // have a /Kids array.
                if (Resolve(node.Elements["/Kids"]) is not PdfArray kids)
                {
                    throw new InvalidDataException("Missing page tree children.");
                }
                foreach (var item in kids.Elements)
                {
                    Visit(Dict(item) ?? throw new InvalidDataException("Invalid page tree child."), resources, depth + 1);
                }
            }
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException
            or NotSupportedException or ArgumentException or ContentReaderException or OverflowException)
        {
            result.Complete = false;
            result.Error = "Used-glyph inspection is incomplete: " + error.Message;
        }
        return result;
    }

    /// <summary>
    /// Returns an empty array for a font never shown. Example: code 65 shown twice on page 3 and
    /// once on page 1 gives one entry with count 3 and pages [1, 3].
    /// </summary>
    public IReadOnlyList<PdfCharacterUsage> Characters(PdfDictionary font) =>
        usage.TryGetValue(font, out var values)
            ? values.OrderBy(pair => pair.Key).Select(pair =>
            {
                var code = pair.Key;
                // Only a name encoding counts; a dictionary encoding leaves the Unicode value
                // null.
                var encoding = Resolve(font.Elements["/Encoding"]) as PdfName;
                var unicode = encoding?.Value == "/WinAnsiEncoding" &&
                    !font.Elements.ContainsKey("/ToUnicode") ? PdfFontRepairService.WinAnsiUnicode(pair.Key) : null;
                return new PdfCharacterUsage(code, unicode, pair.Value.Count, pair.Value.Pages.Order().ToArray());
            }).ToArray()
            : [];

    /// <summary>
    /// Interprets one stream; currentFont starts from the caller's font so a Form inherits the font
    /// in effect at its Do, and the saved stack holds only fonts because nothing else is tracked.
    /// </summary>
    private void Execute(byte[] bytes, PdfDictionary? resources, PdfDictionary? initialFont, int page, int depth)
    {
        if (depth > 128) throw new NotSupportedException("Content nesting exceeds the glyph inspection bound.");
        var currentFont = initialFont;
        var saved = new Stack<PdfDictionary?>();
        var inText = false;
        var content = ReadContent(bytes);
        for (var index = 0; index < content.Count; index++)
        {
            // Counted before the operator is examined, so every item, valid or not, uses up the
            // shared budget.
            if (++operations > 2000000) throw new NotSupportedException("Content operation limit exceeded.");
            // Only operators may appear at the top level; their operands are attached to them.
            if (content[index] is not COperator op) throw new InvalidDataException("Unexpected content operand.");
            var operands = op.Operands;
            var showsText = op.Name is "Tj" or "TJ" or "'" or "\"";
            if (showsText && !inText) throw new InvalidDataException("Text show outside a text object.");
            switch (op.Name)
            {
                case "BT":
                    if (inText) throw new InvalidDataException("Nested text object.");
                    inText = true;
                    break;
                case "ET":
                    if (!inText) throw new InvalidDataException("Unbalanced text object.");
                    inText = false;
                    break;
                // q and Q save and restore only the font, the sole state this code follows.
                case "q": saved.Push(currentFont); break;
                case "Q": if (!saved.TryPop(out currentFont)) throw new InvalidDataException("Unbalanced graphics state."); break;
                case "Tf":
                    if (operands.Count != 2 || operands[0] is not CName fontName) throw new InvalidDataException("Invalid Tf operands.");
                    // The font is resolved right away, so a missing font resource throws even if
                    // no text follows; the size operand is not used.
                    currentFont = Resource(resources, "/Font", fontName.Name);
                    break;
                case "gs":
                    if (operands.Count != 1 || operands[0] is not CName stateName) throw new InvalidDataException("Invalid gs operands.");
                    var state = Resource(resources, "/ExtGState", stateName.Name);
                    // An ExtGState /Font entry is a [font size] array and replaces the current
                    // font.
                    if (Resolve(state.Elements["/Font"]) is PdfArray fontInstance)
                    {
                        if (fontInstance.Elements.Count != 2) throw new InvalidDataException("Invalid graphics-state font array.");
                        currentFont = Dict(fontInstance.Elements[0]) ?? throw new InvalidDataException("Invalid graphics-state font.");
                    }
                    if (Dict(state.Elements["/SMask"]) is not null)
                    {
                        throw new NotSupportedException("Soft-mask content usage is not proven; conservative width checks retained.");
                    }
                    break;
                case "Do":
                    if (operands.Count != 1 || operands[0] is not CName xobjectName) throw new InvalidDataException("Invalid Do operands.");
                    var xobject = Resource(resources, "/XObject", xobjectName.Name);
                    // Form XObjects run with the current font and the current resources as
                    // fallback; images are ignored and any other subtype throws.
                    if (xobject.Elements.GetName("/Subtype") == "/Form") Form(xobject, resources, currentFont, page, depth + 1);
                    else if (xobject.Elements.GetName("/Subtype") != "/Image") throw new NotSupportedException("Unknown XObject usage.");
                    break;
                case "Tj": case "'":
                    if (operands.Count != 1 || operands[0] is not CString textOperand) throw new InvalidDataException("Invalid text-show string.");
                    Show(textOperand, currentFont, page);
                    break;
                case "\"":
                    // The " operator carries word spacing, character spacing and the string, so
                    // only the third operand is shown.
                    if (operands.Count != 3 || operands[2] is not CString spacedText) throw new InvalidDataException("Invalid spaced text-show string.");
                    Show(spacedText, currentFont, page);
                    break;
                case "TJ":
                    if (operands.Count != 1 || operands[0] is not CArray arrayOperand) throw new InvalidDataException("Invalid TJ array.");
                    // Numbers in a TJ array are positioning adjustments and are skipped.
                    foreach (CObject value in arrayOperand)
                    {
                        if (value is CString stringValue) Show(stringValue, currentFont, page);
                        else if (value is not CInteger && value is not CReal) throw new InvalidDataException("Invalid TJ value.");
                    }
                    break;
                // Numeric colour components are ignored; a name operand must stand alone and name
                // a pattern that PdfFontFreePattern.Validate accepts.
                case "scn" or "SCN":
                    if (operands.Any(value => value is CName))
                    {
                        if (operands.Count != 1 || operands[0] is not CName patternName)
                        {
                            throw new NotSupportedException("Unsupported pattern colour operands.");
                        }
                        PdfFontFreePattern.Validate(Resource(resources, "/Pattern", patternName.Name));
                    }
                    break;
                // An item named Dictionary, with a name and a dictionary-typed string, is accepted
                // only when the next item is a BDC or DP without operands; index++ consumes that
                // item as well.
                case "Dictionary":
                    if (operands.Count != 2 || operands[0] is not CName ||
                        operands[1] is not CString { CStringType: CStringType.Dictionary } ||
                        index + 1 >= content.Count || content[index + 1] is not COperator
                            { Name: "BDC" or "DP", Operands.Count: 0 })
                    {
                        throw new NotSupportedException("Unsupported content dictionary context.");
                    }
                    index++;
                    break;
                case "BI": case "ID": case "EI":
                    throw new NotSupportedException("Inline image parsing cannot prove complete glyph usage.");
                // Operators that neither show text nor change the font pass through unchecked.
                case "B" or "b" or "b*" or "B*" or "BDC" or "BMC" or "BX" or "c" or "cm" or "cs" or "CS" or "d"
                    or "d0" or "d1" or "DP" or "EMC" or "EX" or "f" or "F" or "f*" or "G" or "g" or "h"
                    or "i" or "j" or "J" or "k" or "K" or "l" or "m" or "M" or "MP" or "n" or "re"
                    or "RG" or "rg" or "ri" or "s" or "S" or "sc" or "SC" or "sh" or "T*" or "Tc" or "Td" or "TD"
                    or "TL" or "Tm" or "Tr" or "Ts" or "Tw"
                    or "Tz" or "v" or "w" or "W" or "W*" or "y":
                    break;
                default:
                    throw new NotSupportedException("Unknown content operator: " + op.Name);
            }
        }
        // Every q must be closed by Q and every BT by ET inside the same stream; a Form cannot
        // balance its caller's state.
        if (saved.Count != 0) throw new InvalidDataException("Unbalanced saved graphics states.");
        if (inText) throw new InvalidDataException("Unclosed text object.");
    }

    /// <summary>
    /// The form is added to active before running and removed in finally, so reuse of one form at
    /// separate places is allowed while recursion throws; with the Do increment, each nesting level
    /// adds two to depth.
    /// </summary>
    private void Form(PdfDictionary form, PdfDictionary? inherited, PdfDictionary? font, int page, int depth)
    {
        if (!active.Add(form)) throw new InvalidDataException("Recursive Form content.");
        try
        {
            if (form.Stream is null) throw new InvalidDataException("Missing Form stream.");
            Execute(form.Stream.UnfilteredValue, Dict(form.Elements["/Resources"]) ?? inherited, font, page,
                depth + 1);
        }
        finally { active.Remove(form); }
    }

    /// <summary>
    /// Type0 fonts return early, so their codes are never counted; a char above 255 means the
    /// string no longer holds single bytes.
    /// </summary>
    private void Show(CString value, PdfDictionary? font, int page)
    {
        if (font is null) throw new InvalidDataException("Text show has no effective font.");
        if (font.Elements.GetName("/Subtype") == "/Type0") return;
        if (value.CStringType is not (CStringType.String or CStringType.UnicodeString) ||
            value.Value.Any(value => value > 255))
        {
            throw new NotSupportedException("Text-show bytes were not preserved by content decoding.");
        }
        if (!usage.TryGetValue(font, out var values)) usage.Add(font, values = []);
        foreach (var code in value.Value)
        {
            // A new code starts at count 0 with an empty page set; the page set is shared by
            // reference, but the tuple is a value, so the new count must be written back.
            if (!values.TryGetValue(code, out var item)) item = (0, []);
            item.Pages.Add(page);
            // checked turns a count overflow into OverflowException, which Read catches.
            values[code] = (checked(item.Count + 1), item.Pages);
        }
    }

    /// <summary>
    /// Looks up resources, then the category, then the name with a leading slash added if absent; a
    /// null dictionary or missing entry at any step throws.
    /// </summary>
    private static PdfDictionary Resource(PdfDictionary? resources, string category, string name) =>
        Dict(Dict(resources?.Elements[category])?.Elements[name.StartsWith('/') ? name : "/" + name])
        ?? throw new InvalidDataException($"Missing effective {category} {name}.");

    /// <summary>
    /// A NullReferenceException from the parser becomes InvalidDataException so that Read's
    /// exception filter catches it.
    /// </summary>
    internal static CSequence ReadContent(byte[] bytes)
    {
        try { return ContentReader.ReadContent(bytes); }
        catch (NullReferenceException error)
        {
            throw new InvalidDataException(
                "PDF content parser could not decode an operator; glyph usage is unproven.", error);
        }
    }
    private static PdfItem? Resolve(PdfItem? item) => PdfFontRepairService.Resolve(item);
    private static PdfDictionary? Dict(PdfItem? item) => Resolve(item) as PdfDictionary;

    /// <summary>
    /// No /Contents gives an empty stream, a single stream gives its decoded bytes, and an array is
    /// joined in order.
    /// </summary>
    private static byte[] ContentBytes(PdfItem? item)
    {
        if (Resolve(item) is null) return [];
        if (Resolve(item) is PdfDictionary stream && stream.Stream is not null)
            return stream.Stream.UnfilteredValue;
        if (Resolve(item) is not PdfArray array) throw new InvalidDataException("Invalid page Contents.");
        using var result = new MemoryStream();
        foreach (var child in array.Elements)
        {
            if (Resolve(child) is not PdfDictionary childStream || childStream.Stream is null)
                throw new InvalidDataException("Contents array must contain only streams.");
            result.Write(childStream.Stream.UnfilteredValue);
            // The separator keeps a token at the end of one stream from merging with the first
            // token of the next.
            result.WriteByte((byte)'\n');
        }
        return result.ToArray();
    }
}
