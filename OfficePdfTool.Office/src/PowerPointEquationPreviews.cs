/*
 * Prepare scans a presentation package for equation previews stored as WMF and asks
 * WmfEmbeddedEmf.Extract for the EMF inside each one. Only when at least one preview extracts does
 * it make a temporary copy to change; otherwise it returns the original path and makes no copy. In
 * the copy, each such WMF part is swapped for an EMF part, and every relationship and content-type
 * entry is rewritten to match. PowerPointMetafileSubstitution reuses Previews, Read and Write to
 * edit EMF previews.
 */
using System.IO.Compression;
using System.Xml.Linq;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

/// <summary>
/// Equation objects in a presentation carry a metafile preview that PowerPoint prints. A WMF
/// preview that wraps one complete EMF is replaced by that EMF in an owned temporary copy, so
/// the export draws the vector preview; anything else is left as it is.
/// </summary>
internal static class PowerPointEquationPreviews
{
    private static readonly XNamespace Presentation = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Package = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";

    public static PowerPointPreparedSource Prepare(string input, string temporaryDirectory, object? options)
    {
        var warnings = new List<string>();
        var extracted = new List<(string Part, int[] Slides, byte[] Emf)>();
        using (ZipArchive source = ZipFile.OpenRead(input))
        {
            foreach ((string part, int[] slides) in Previews(source, ".wmf"))
            {
                // An unsupported preview only adds a warning and stays WMF; any other exception
                // ends Prepare.
                try { extracted.Add((part, slides, WmfEmbeddedEmf.Extract(Read(source, part)))); }
                catch (NotSupportedException exception) { warnings.Add($"Equation preview /{part} was left unchanged: {exception.Message}"); }
            }
        }
        if (extracted.Count == 0) return new PowerPointPreparedSource(input, [], warnings);

        string copy = TemporaryOfficeCopy.Create(input, temporaryDirectory);
        using (ZipArchive package = ZipFile.Open(copy, ZipArchiveMode.Update))
        {
            foreach ((string part, _, byte[] emf) in extracted)
            {
                // A free name is picked so that an existing EMF is never overwritten:
                // ppt/media/image3.wmf becomes ppt/media/image3.emf, or ppt/media/image3-2.emf if
                // that name is taken, then -3 and so on.
                string replacement = Path.ChangeExtension(part, ".emf");
                for (int number = 2; package.GetEntry(replacement) is not null; number++)
                    replacement = Path.ChangeExtension(part, null) + "-" + number + ".emf";
                package.GetEntry(part)!.Delete();
                Write(package, replacement, emf);
                // Every relationship that targets the WMF now targets its EMF.
                foreach (ZipArchiveEntry rels in package.Entries.Where(entry => entry.FullName.EndsWith(".rels", StringComparison.Ordinal)).ToArray())
                {
                    XDocument document = Load(rels);
                    string owner = OwnerPart(rels.FullName);
                    XElement[] targets = document.Root!.Elements(Package + "Relationship")
                        .Where(relationship => Resolve(owner, (string?)relationship.Attribute("Target")) == part).ToArray();
                    if (targets.Length == 0) continue;
                    foreach (XElement relationship in targets)
                        relationship.SetAttributeValue("Target", Path.ChangeExtension((string)relationship.Attribute("Target")!, null) + replacement[Path.ChangeExtension(part, null).Length..]);
                    Save(package, rels.FullName, document);
                }
            }
            XDocument types = Load(package.GetEntry("[Content_Types].xml")!);
            // Overrides that name the removed WMF parts are dropped, because those parts no longer
            // exist.
            types.Root!.Elements(ContentTypes + "Override")
                .Where(item => extracted.Any(preview => (string?)item.Attribute("PartName") == "/" + preview.Part)).Remove();
            // An emf Default is added only when no Extension matches case-insensitively, so an
            // existing entry is not duplicated.
            if (!types.Root.Elements(ContentTypes + "Default").Any(item => string.Equals((string?)item.Attribute("Extension"), "emf", StringComparison.OrdinalIgnoreCase)))
                types.Root.AddFirst(new XElement(ContentTypes + "Default", new XAttribute("Extension", "emf"), new XAttribute("ContentType", "image/x-emf")));
            Save(package, "[Content_Types].xml", types);
        }
        return new PowerPointPreparedSource(copy, extracted.Select(preview => new PowerPointPreviewNormalization("/" + preview.Part, preview.Slides)).ToArray(), warnings);
    }

    /// <summary>
    /// The preview parts of the given extension that equation objects on slides show, each with
    /// the one-based numbers of those slides in presentation order.
    /// </summary>
    internal static IReadOnlyList<(string Part, int[] Slides)> Previews(ZipArchive package, string extension)
    {
        // Single throws unless the package relationships name exactly one officeDocument part,
        // which is then read as the presentation.
        string main = Targets(package, "").Single(relationship => relationship.Type.EndsWith("/officeDocument", StringComparison.Ordinal)).Part;
        Dictionary<string, string> mainTargets = Targets(package, main).ToDictionary(relationship => relationship.Id, relationship => relationship.Part);
        // Slides are taken in sldId order. An id with no relationship, or one whose target part is
        // missing from the package, is dropped, so the numbering counts only slides that exist.
        string[] slides = Load(package.GetEntry(main) ?? throw new InvalidDataException("The presentation part is missing."))
            .Descendants(Presentation + "sldId")
            .Select(slide => mainTargets.GetValueOrDefault((string?)slide.Attribute(Relationships + "id") ?? ""))
            .OfType<string>().Where(slide => package.GetEntry(slide) is not null).ToArray();
        var previews = new Dictionary<string, SortedSet<int>>(StringComparer.Ordinal);
        for (int index = 0; index < slides.Length; index++)
        {
            Dictionary<string, string> slideTargets = Targets(package, slides[index]).ToDictionary(relationship => relationship.Id, relationship => relationship.Part);
            // Only OLE objects whose progId starts with "Equation" count, and any r:embed
            // attribute beneath them names the preview image through the slide's relationships.
            IEnumerable<string> images = Load(package.GetEntry(slides[index])!).Descendants(Presentation + "oleObj")
                .Where(ole => ((string?)ole.Attribute("progId"))?.StartsWith("Equation", StringComparison.OrdinalIgnoreCase) == true)
                .SelectMany(ole => ole.Descendants().Attributes(Relationships + "embed"))
                .Select(embed => slideTargets.GetValueOrDefault(embed.Value))
                .OfType<string>();
            foreach (string image in images.Where(image => image.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            {
                // A SortedSet per part gathers each slide that shows the part, once and in
                // ascending order, so a preview seen on slides 4, 2 and 4 reports 2,4.
                if (!previews.TryGetValue(image, out SortedSet<int>? numbers)) previews.Add(image, numbers = []);
                numbers.Add(index + 1);
            }
        }
        return previews.Select(pair => (pair.Key, pair.Value.ToArray())).ToArray();
    }

    internal static byte[] Read(ZipArchive package, string part)
    {
        using Stream stream = package.GetEntry(part)!.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Any entry with that name is deleted first, because ZipArchive allows duplicate names and
    /// CreateEntry alone would leave two copies.
    /// </summary>
    internal static void Write(ZipArchive package, string part, byte[] data)
    {
        package.GetEntry(part)?.Delete();
        using Stream stream = package.CreateEntry(part).Open();
        stream.Write(data);
    }

    private static void Save(ZipArchive package, string part, XDocument document)
    {
        using var buffer = new MemoryStream();
        document.Save(buffer);
        Write(package, part, buffer.ToArray());
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        // XML errors are rethrown as InvalidDataException naming the part, which is the same type
        // raised for a missing presentation part.
        try { return XDocument.Load(stream); }
        catch (System.Xml.XmlException exception) { throw new InvalidDataException($"Package part {entry.FullName} is not well-formed XML: {exception.Message}", exception); }
    }

    /// <summary>The internal relationships of a part ("" for the package), with resolved part names.</summary>
    private static IEnumerable<(string Id, string Type, string Part)> Targets(ZipArchive package, string part)
    {
        // The .rels file sits in a _rels folder beside its part: ppt/slides/slide1.xml maps to
        // ppt/slides/_rels/slide1.xml.rels, and the package itself ("") maps to _rels/.rels.
        string directory = part.Contains('/') ? part[..(part.LastIndexOf('/') + 1)] : "";
        ZipArchiveEntry? rels = package.GetEntry(directory + "_rels/" + part[directory.Length..] + ".rels");
        if (rels is null) return [];
        return Load(rels).Root!.Elements(Package + "Relationship")
            .Where(relationship => (string?)relationship.Attribute("TargetMode") != "External")
            .Select(relationship => ((string)relationship.Attribute("Id")!, (string)relationship.Attribute("Type")!, Resolve(part, (string?)relationship.Attribute("Target"))!))
            .ToArray();
    }

    /// <summary>
    /// Inverts the .rels path: ppt/slides/_rels/slide1.xml.rels gives ppt/slides/slide1.xml, and
    /// _rels/.rels gives "".
    /// </summary>
    private static string OwnerPart(string relsPart) =>
        relsPart.Replace("_rels/", "", StringComparison.Ordinal)[..^".rels".Length];

    /// <summary>
    /// An absolute base URI built from the source part lets System.Uri apply relative-path rules.
    /// From ppt/slides/slide1.xml, ../media/image1.wmf resolves to ppt/media/image1.wmf, a target
    /// with a leading slash resolves from the package root, and percent escapes are decoded.
    /// </summary>
    private static string? Resolve(string sourcePart, string? target) => target is null ? null :
        Uri.UnescapeDataString(new Uri(new Uri("http://package/" + sourcePart), target).AbsolutePath).TrimStart('/');
}
