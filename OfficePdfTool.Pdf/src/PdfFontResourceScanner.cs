/*
 * Finds every font a PDF's pages can reach and reports each font object once, with the pages and
 * resource paths through which it was reached. The public Scan methods open a file or stream in
 * import mode and give the document to a new ScanSession. The session first collects the page
 * leaves. For each page it queues the page's inherited resources, the AcroForm defaults and the
 * annotation appearances, then drains a first-in, first-out queue that follows form XObjects,
 * tiling patterns, soft masks and Type 3 font resources. The visited set is cleared for each page,
 * while the font table, warnings and errors build up across the whole document. Structural
 * problems become error strings in the result; reader failures become InvalidDataException.
 */
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace OfficePdfTool.Pdf;

public sealed class PdfFontResourceScanner : IPdfFontResourceScanner
{
    /// <summary>
    /// Each call creates a new session, so no state carries over between scans. When bindings is
    /// given, it receives one entry for each font seen for the first time, keyed by the same
    /// identity string that the result reports as ObjectId.
    /// </summary>
    internal static FontResourceScanResult ScanDocument(
        PdfDocument document,
        string source,
        IDictionary<string, PdfFontBinding>? bindings = null
    ) => new ScanSession(bindings).Read(document, source);

    public FontResourceScanResult Scan(string path)
    {
        // The absolute path is used to open the file and is also the source label stored in the
        // result, so a relative argument is reported in its resolved form.
        var fullPath = Path.GetFullPath(path);
        // FileShare.Read lets other readers open the file at the same time but refuses writers
        // while the scan runs. The using declaration disposes the stream once the scan returns.
        using var input = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read
        );
        return Scan(input, fullPath);
    }

    /// <summary>
    /// Here source is only the label copied into the result. It plays no part in reading the
    /// stream.
    /// </summary>
    public FontResourceScanResult Scan(Stream input, string source = "stream")
    {
        try
        {
            // The whole result is built inside ScanDocument, before the using declaration disposes
            // the document.
            using var document = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            return ScanDocument(document, source);
        }
        catch (Exception error)
            when (error is PdfReaderException or InvalidOperationException)
        {
            // Only PdfReaderException and InvalidOperationException are wrapped, because of the
            // exception filter above. Any other exception, such as an I/O error, reaches the
            // caller unchanged. The original exception is kept as the inner exception, and its
            // message is appended.
            throw new InvalidDataException(
                "Unable to inspect the PDF font resources. " + error.Message,
                error
            );
        }
    }

    /// <summary>
    /// Holds the mutable state of one scan; Read is the entry point that fills and returns it.
    /// </summary>
    private sealed class ScanSession(IDictionary<string, PdfFontBinding>? bindings)
    {
        /// <summary>
        /// Keyed by Identity, so two distinct font objects that share a BaseFont name produce two
        /// entries.
        /// </summary>
        private readonly Dictionary<string, FontInspectionResult> fonts =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Uses reference equality, so two direct dictionaries with equal contents still get
        /// different numbers. Numbers start at 1 and follow the order of the first Identity call on
        /// each dictionary.
        /// </summary>
        private readonly Dictionary<PdfDictionary, int> directIds = new(
            ReferenceEqualityComparer.Instance
        );

        private readonly List<string> errors = [];
        private readonly List<string> warnings = [];
        /// <summary>
        /// Each work item carries the path string that Add recorded when it was queued.
        /// </summary>
        private readonly Queue<WorkItem> pending = new();
        /// <summary>
        /// The key pairs kind with identity, so one dictionary can be processed once as Resources
        /// and once as Form on the same page. Repeated entries and cycles among forms stop at this
        /// set.
        /// </summary>
        private readonly HashSet<(NodeKind, string)> visited = [];
        /// <summary>
        /// Zero means no page is being processed yet. Error uses this to prefix messages with
        /// "Document:" instead of a page number.
        /// </summary>
        private int pageNumber;
        private string location = "Document";

        public FontResourceScanResult Read(PdfDocument document, string source)
        {
            var catalog = document.Internals.Catalog;
            // A non-null /XFA entry only adds an error. The scan still continues over the ordinary
            // page content.
            var acroForm = Dictionary(catalog.Elements["/AcroForm"], "Catalog /AcroForm");
            if (Resolve(acroForm?.Elements["/XFA"]) is not null)
                errors.Add(
                    "XFA form content is not supported by this scanner; "
                        + "font inspection cannot be complete."
                );
            var acroFormResources = Dictionary(acroForm?.Elements["/DR"], "AcroForm /DR");
            // The /DR dictionary is queued again for every page, so its fonts list every page
            // whether or not any content uses them.
            if (acroFormResources is not null)
                warnings.Add(
                    "AcroForm default font resources are conservatively "
                        + "associated with every page."
                );
            var pages = ReadPages(catalog);
            for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                // Set before anything is queued, so that fonts and errors found while the queue
                // drains are credited to this page.
                pageNumber = pageIndex + 1;
                // Clearing this set lets resources shared by several pages be walked again for
                // each page. That is the only way a shared font gets each page number added to its
                // list.
                visited.Clear();
                var page = pages[pageIndex];
                location = FormattableString.Invariant($"Page {pageNumber}");
                // Page resources are queued before /DR and the annotations. As a result, a font's
                // first recorded location on a page is the page-resource path when that path
                // exists.
                Add(InheritedResources(page), NodeKind.Resources);
                Add(acroFormResources, NodeKind.Resources);
                ReadAnnotations(page);
                while (pending.TryDequeue(out var work))
                    if (visited.Add((work.Kind, Identity(work.Dictionary))))
                    {
                        // Fonts read and items queued while this work item is processed record
                        // this path as their location.
                        location = work.Location;
                        switch (work.Kind)
                        {
                            case NodeKind.Resources:
                                ReadResources(work.Dictionary);
                                break;
                            case NodeKind.Form:
                                ReadForm(work.Dictionary);
                                break;
                            case NodeKind.Appearance:
                                ReadAppearance(work.Dictionary);
                                break;
                        }
                    }
            }
            // Sorting by BaseFontName and then ObjectId, both ordinal, makes the font order
            // deterministic. Distinct removes repeated messages, for example those repeated once
            // per page, and keeps the first-seen order. The page count is the number of page
            // leaves collected, which may differ from /Count.
            return new FontResourceScanResult(
                source,
                pages.Count,
                [.. fonts.Values.OrderBy(font => font.BaseFontName, StringComparer.Ordinal)
                    .ThenBy(font => font.ObjectId, StringComparer.Ordinal)],
                [.. warnings.Distinct()],
                [.. errors.Distinct()]
            );
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack. If the root is missing or not a
        /// dictionary, this returns an empty list after logging the error.
        /// </summary>
        private List<PdfDictionary> ReadPages(PdfDictionary catalog)
        {
            var result = new List<PdfDictionary>();
            var root = Dictionary(catalog.Elements["/Pages"], "Catalog /Pages", required: true);
            if (root is null)
                return result;
            var stack = new Stack<PdfDictionary>();
            var nodes = new HashSet<string>(StringComparer.Ordinal);
            stack.Push(root);
            while (stack.TryPop(out var node))
            {
                // Indirect nodes are identified by object and generation number, so a page that
                // appears twice in the tree is kept once and reported once.
                if (!nodes.Add(Identity(node)))
                {
                    Error("The page tree contains a cycle or a repeated page/node.");
                    continue;
                }
                // A node typed Page is a leaf even if it also carries /Kids.
                if (Name(node, "/Type") == "Page")
                {
                    result.Add(node);
                    continue;
                }
                // Any other node must be typed Pages and have a Kids array. Otherwise it is
                // reported and its whole subtree is dropped.
                if (
                    Name(node, "/Type") != "Pages"
                    || Resolve(node.Elements["/Kids"]) is not PdfArray kids
                )
                {
                    Error("The page tree contains an invalid Pages node or Kids array.");
                    continue;
                }
                // Children are pushed in reverse so they pop in document order. For example, with
                // Kids [A B C] the pushes are C, B, A, and A is popped first.
                for (var index = kids.Elements.Count - 1; index >= 0; index--)
                {
                    var child = Dictionary(
                        kids.Elements[index],
                        "Page tree child",
                        required: true
                    );
                    if (child is not null)
                        stack.Push(child);
                }
            }
            // A missing or non-integer /Count gives null here. Null never equals the count, so
            // that case is reported as a mismatch.
            if (Integer(root.Elements["/Count"]) != result.Count)
                Error("Page tree Count does not match the number of inspectable pages.");
            return result;
        }

        /// <summary>
        /// Each category is read in ordinal key order, so locations and errors come out in a stable
        /// order.
        /// </summary>
        private void ReadResources(PdfDictionary resources)
        {
            foreach (var item in Entries(resources, "/Font"))
                ReadFont(item.Value, item.Key);
            foreach (var item in Entries(resources, "/XObject"))
                if (
                    Dictionary(item.Value, $"XObject {item.Key}", required: true) is { } xObject
                )
                    switch (Name(xObject, "/Subtype"))
                    {
                        // Image XObjects are skipped because they hold no font resources.
                        case "Image":
                            break;
                        case "Form":
                            Add(
                                xObject,
                                NodeKind.Form,
                                location + $" /XObject {item.Key} Form ({Identity(xObject)})"
                            );
                            break;
                        default:
                            Error($"XObject {item.Key} has an unsupported or missing subtype.");
                            break;
                    }
            foreach (var item in Entries(resources, "/Pattern"))
                if (Dictionary(item.Value, $"Pattern {item.Key}", required: true) is { } pattern)
                    switch (Integer(pattern.Elements["/PatternType"]))
                    {
                        // Type 1 (tiling) patterns must carry /Resources; if that entry is
                        // missing, the error is logged and Add receives null. Type 2 (shading)
                        // patterns have no resources to follow.
                        case 1:
                            Add(
                                Dictionary(
                                    pattern.Elements["/Resources"],
                                    "Tiling pattern /Resources",
                                    required: true
                                ),
                                NodeKind.Resources
                            );
                            break;
                        case 2:
                            break;
                        default:
                            Error(
                                $"Pattern {item.Key} has an unsupported or missing PatternType."
                            );
                            break;
                    }
            foreach (var item in Entries(resources, "/ExtGState"))
            {
                if (Dictionary(item.Value, $"ExtGState {item.Key}", required: true) is not { } graphicsState)
                    continue;
                // The /Font entry must be a two-element array; only the first element, the font,
                // is read. Any other non-null value is reported.
                if (Resolve(graphicsState.Elements["/Font"]) is { } font)
                    if (
                        font is PdfArray { Elements.Count: 2 } fontAndSize
                    )
                        ReadFont(fontAndSize.Elements[0], $"ExtGState {item.Key} /Font");
                    else
                        Error($"ExtGState {item.Key} /Font must contain a font and size.");
                // The name /None means no soft mask. Any other value must be a dictionary whose /G
                // group is then queued as a form.
                if (
                    Resolve(graphicsState.Elements["/SMask"]) is { } mask
                    && mask is not PdfName { Value: "/None" }
                    && Dictionary(mask, "ExtGState /SMask", required: true) is { } softMask
                )
                    Add(
                        Dictionary(
                            softMask.Elements["/G"],
                            "Soft mask /G",
                            required: true
                        ),
                        NodeKind.Form
                    );
            }
        }

        /// <summary>
        /// A missing stream and a /Ref entry are only logged; the form's /Resources are still
        /// queued. Unlike other lookups, an absent /Resources entry is not an error here.
        /// </summary>
        private void ReadForm(PdfDictionary form)
        {
            if (form.Stream is null)
                Error($"Form {Identity(form)} has no content stream.");
            // A Form whose /Ref property is present is a reference XObject:
            // the external PDF it refers to is not inspected here.
            if (Resolve(form.Elements["/Ref"]) is not null)
                Error(
                    $"Form {Identity(form)} is a reference XObject; "
                        + "external PDF content is not inspected."
                );
            Add(
                Dictionary(form.Elements["/Resources"], $"Form {Identity(form)} /Resources"),
                NodeKind.Resources
            );
        }

        /// <summary>
        /// Annotations without /AP add nothing. Only a non-dictionary /AP or a non-dictionary
        /// annotation is reported.
        /// </summary>
        private void ReadAnnotations(PdfDictionary page)
        {
            if (Resolve(page.Elements["/Annots"]) is not { } annotationItem)
                return;
            if (annotationItem is not PdfArray annotations)
            {
                Error("Page /Annots is not an array.");
                return;
            }
            foreach (var item in annotations.Elements)
                if (Dictionary(item, "Annotation", required: true) is { } annotation)
                    Add(
                        Dictionary(annotation.Elements["/AP"], "Annotation /AP"),
                        NodeKind.Appearance
                    );
        }

        /// <summary>
        /// An appearance entry is either a stream or a dictionary of sub-states, and this recursion
        /// handles both. For example, /AP &lt;&lt; /N &lt;&lt; /On s1 /Off s2 &gt;&gt; &gt;&gt;
        /// queues /N as an appearance, which queues s2 and s1, each of which is then queued as a
        /// form.
        /// </summary>
        private void ReadAppearance(PdfDictionary appearance)
        {
            if (appearance.Stream is not null)
            {
                Add(appearance, NodeKind.Form);
                return;
            }
            foreach (var key in appearance.Elements.Keys.Order(StringComparer.Ordinal))
                Add(
                    Dictionary(
                        appearance.Elements[key],
                        $"Appearance {key}",
                        required: true
                    ),
                    NodeKind.Appearance
                );
        }

        /// <summary>
        /// The first encounter of a font builds its full result. Later encounters only add the
        /// current page and resource location.
        /// </summary>
        private void ReadFont(PdfItem item, string resourceName)
        {
            if (
                Dictionary(item, $"Font resource {resourceName}", required: true) is not { } font
            )
                return;
            var identity = Identity(font);
            if (fonts.TryGetValue(identity, out var existing))
            {
                // Pages are processed in order, so the page list stays ascending and holds no
                // duplicates.
                if (!existing.Pages.Contains(pageNumber))
                    existing = existing with
                    {
                        Pages = [.. existing.Pages.Append(pageNumber)],
                    };
                fonts[identity] = existing with
                {
                    ResourceLocations = [
                        .. existing.ResourceLocations.Append(
                            location + " /Font " + resourceName
                        ).Distinct(),
                    ],
                };
                // A Type 3 font's resources are queued again on later encounters. Fonts used by
                // its glyph procedures are then credited to this page as well.
                if (existing.IsType3)
                    Add(
                        Dictionary(
                            font.Elements["/Resources"],
                            "Type 3 /Resources"
                        ),
                        NodeKind.Resources
                    );
                return;
            }

            // These messages belong to this font's result, not to the session-wide warnings and
            // errors.
            List<string> warns = [];
            List<string> errs = [];
            var baseFont = Name(font, "/BaseFont");
            var subtype = Name(font, "/Subtype") ?? "(unknown)";
            string? cidSubtype = null;
            PdfDictionary? shown = font;
            // For Type 0 fonts, the descendant CIDFont replaces the font as the holder of
            // /FontDescriptor. If no valid descendant exists, shown stays null, so no descriptor
            // is read and no embedding is found.
            if (subtype == "Type0")
            {
                shown = null;
                var descendants = Resolve(font.Elements["/DescendantFonts"]) as PdfArray;
                var descendant =
                    descendants?.Elements.Count == 1
                        ? Resolve(descendants.Elements[0]) as PdfDictionary
                        : null;
                // A Type 0 font is inspected only through exactly one
                // descendant CIDFont of subtype CIDFontType0 or CIDFontType2.
                if (
                    descendant is not null
                    && (
                        Name(descendant, "/Subtype")
                            is "CIDFontType0"
                                or "CIDFontType2"
                    )
                )
                {
                    shown = descendant;
                    cidSubtype = Name(descendant, "/Subtype");
                }
                else
                    errs.Add(
                        "Type 0 requires exactly one CIDFontType0 or "
                            + "CIDFontType2 descendant dictionary."
                    );
            }
            else if (
                subtype
                is not (
                    "Type1"
                    or "MMType1"
                    or "TrueType"
                    or "Type3"
                )
            )
            {
                // Unsupported subtypes get no descriptor inspection, so they are always reported
                // as not embedded.
                shown = null;
                errs.Add("Unsupported or missing font subtype: " + subtype + ".");
            }
            // A null name is still passed to FontSubsetNames.Classify below. The result then
            // reports "(unnamed)" as its BaseFontName.
            if (baseFont is null)
                warns.Add(
                    "BaseFont name is unavailable; subset status is unknown."
                );
            var embedded = new List<FontEmbeddingStream>();
            var descriptor =
                Resolve(shown?.Elements["/FontDescriptor"]) as PdfDictionary;
            // The binding keeps the live font and descriptor dictionaries, keyed by the same
            // identity as the result.
            bindings?.Add(
                identity,
                new PdfFontBinding(
                    font,
                    descriptor,
                    descriptor is not null ? Identity(descriptor) : null
                )
            );
            // Each member of FontEmbeddingStream, prefixed with "/", is looked up as a key in the
            // descriptor. An absent key is ignored. A present key that is not a non-empty stream
            // is an error. Embedded is true when at least one stream qualifies.
            if (descriptor is not null)
                foreach (
                    var key in Enum.GetValues<FontEmbeddingStream>()
                )
                {
                    var name = $"/{key}";
                    if (Resolve(descriptor.Elements[name]) is { } stream)
                        if (
                            stream is PdfDictionary streamDictionary
                            && streamDictionary.Stream is not null
                            && streamDictionary.Stream.Length > 0
                        )
                            embedded.Add(key);
                        else
                            errs.Add(
                                name
                                    + " does not reference a non-empty embedding stream."
                            );
                }
            else if (Resolve(shown?.Elements["/FontDescriptor"]) is not null)
                errs.Add("FontDescriptor is not a dictionary.");
            // DescendantDetails is filled only for a Type 0 font with a valid descendant, and it
            // reuses the descriptor taken from that descendant.
            fonts.Add(
                identity,
                new FontInspectionResult(
                    identity,
                    baseFont ?? "(unnamed)",
                    subtype,
                    cidSubtype,
                    embedded.Count > 0,
                    FontSubsetNames.Classify(baseFont),
                    subtype == "Type3",
                    [.. embedded],
                    [pageNumber],
                    [.. warns],
                    [.. errs]
                )
                {
                    Details = Details(font, descriptor),
                    DescendantDetails =
                        subtype == "Type0" && shown is not null
                            ? Details(shown, descriptor)
                            : null,
                    ResourceLocations = [location + " /Font " + resourceName],
                }
            );
            // The resources of a Type 3 font's glyph procedures may name further fonts, so they
            // are queued as resources.
            if (subtype == "Type3")
                Add(
                    Dictionary(font.Elements["/Resources"], "Type 3 /Resources"),
                    NodeKind.Resources
                );
        }

        /// <summary>
        /// Follows /Parent links upward, and the nearest /Resources entry wins. If that nearest
        /// entry is not a dictionary, the error is logged and the ancestors are not consulted. A
        /// cycle yields null.
        /// </summary>
        private PdfDictionary? InheritedResources(PdfDictionary? page)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var node = page; node is not null; node = Dictionary(node.Elements["/Parent"], "Page /Parent"))
            {
                if (!seen.Add(Identity(node)))
                {
                    Error("Cycle in page parents while resolving inherited Resources.");
                    return null;
                }
                if (
                    Resolve(node.Elements["/Resources"]) is { } resources
                )
                    return Dictionary(resources, "Page /Resources", required: true);
            }
            return null;
        }

        /// <summary>
        /// This is a lazy iterator: any error for a non-dictionary category is logged only when a
        /// caller starts enumerating it.
        /// </summary>
        private IEnumerable<KeyValuePair<string, PdfItem>> Entries(
            PdfDictionary? resources,
            string key
        )
        {
            if (
                Dictionary(resources?.Elements[key], $"Resources {key}") is not { } dictionary
            )
                yield break;
            foreach (var name in dictionary.Elements.Keys.Order(StringComparer.Ordinal))
                yield return new(name, dictionary.Elements[name]);
        }

        /// <summary>
        /// An absent optional entry returns null without logging. A required entry that is absent,
        /// or any entry of the wrong type, is reported with the given context.
        /// </summary>
        private PdfDictionary? Dictionary(
            PdfItem? item,
            string context,
            bool required = false
        )
        {
            var resolved = Resolve(item);
            if (resolved is PdfDictionary dictionary)
                return dictionary;
            if (resolved is not null || required)
                Error(context + " is missing or is not a dictionary.");
            return null;
        }

        /// <summary>
        /// Indirect objects map to "number generation R". Direct dictionaries map to "direct n",
        /// numbered by first sight within this session.
        /// </summary>
        private string Identity(PdfDictionary dictionary)
        {
            if (dictionary.Reference is { } reference)
                return FormattableString.Invariant(
                    $"{reference.ObjectID.ObjectNumber} {reference.ObjectID.GenerationNumber} R"
                );
            if (!directIds.TryGetValue(dictionary, out var id))
                directIds.Add(dictionary, id = directIds.Count + 1);
            return FormattableString.Invariant($"direct {id}");
        }

        /// <summary>
        /// Summarises one font dictionary. The encoding appears as the raw name, a dictionary
        /// summary, "absent" or "invalid".
        /// </summary>
        private PdfFontObjectDetails Details(PdfDictionary font, PdfDictionary? descriptor)
        {
            var objectId = Identity(font);
            var baseFont = Name(font, "/BaseFont");
            var subtype = Name(font, "/Subtype") ?? "(unknown)";
            var descriptorId = descriptor is null ? null : Identity(descriptor);
            var encodingItem = Resolve(font.Elements["/Encoding"]);
            var encoding = encodingItem switch
            {
                PdfName name => name.Value,
                PdfDictionary encodingDictionary =>
                    $"Dictionary ({Identity(encodingDictionary)}); BaseEncoding: {Name(encodingDictionary, "/BaseEncoding") ?? "absent"}; Differences: {encodingDictionary.Elements.ContainsKey("/Differences")}",
                null => "absent",
                _ => "invalid",
            };
            return new(
                objectId,
                baseFont,
                subtype,
                descriptorId,
                encoding,
                Integer(font.Elements["/FirstChar"]),
                Integer(font.Elements["/LastChar"]),
                font.Elements.ContainsKey("/Widths"),
                font.Elements.ContainsKey("/ToUnicode")
            );
        }

        /// <summary>
        /// Null is ignored, so callers can pass optional lookups straight in. When no path is
        /// given, the work item inherits the current location.
        /// </summary>
        private void Add(
            PdfDictionary? dictionary,
            NodeKind kind,
            string? path = null
        )
        {
            if (dictionary is not null)
                pending.Enqueue(new(dictionary, kind, path ?? location));
        }

        /// <summary>
        /// The prefix uses only the page number, not the detailed location path.
        /// </summary>
        private void Error(string message)
        {
            errors.Add(
                pageNumber == 0
                    ? "Document: " + message
                    : FormattableString.Invariant($"Page {pageNumber}: {message}")
            );
        }

        private sealed record WorkItem(
            PdfDictionary Dictionary,
            NodeKind Kind,
            string Location
        );

        private enum NodeKind
        {
            Resources,
            Form,
            Appearance,
        }
    }

    /// <summary>
    /// Resolves one level of indirection. An explicit null and a reference to a null object are
    /// both treated as absent.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) =>
        item switch
        {
            PdfReference { Value: PdfNullObject } or PdfNull => null,
            PdfReference reference => reference.Value,
            _ => item,
        };

    /// <summary>
    /// Returns the name without its slash, so "/Type0" gives "Type0". Every comparison in this
    /// class uses the bare form.
    /// </summary>
    private static string? Name(PdfDictionary dictionary, string key) =>
        Resolve(dictionary.Elements[key]) is PdfName name
            ? name.Value.TrimStart('/')
            : null;

    /// <summary>
    /// Accepts direct or indirect integer objects; reals and all other types give null.
    /// </summary>
    private static int? Integer(PdfItem? item) =>
        Resolve(item) switch
        {
            PdfInteger integer => integer.Value,
            PdfIntegerObject integer => integer.Value,
            _ => null,
        };
}
