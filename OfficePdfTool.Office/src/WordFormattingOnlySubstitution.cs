/*
 * Rewrites font names inside a DOCX package in place: font families that match a substitution
 * candidate are replaced with its replacement family, and each place that changed is reported.
 * Apply edits the story parts, but only paragraph-mark properties and runs with no visible
 * characters. ApplyReferencedStyles edits style definitions in word/styles.xml, limited to the ids
 * ReferencedStyles collects. Both work out effective bold and italic from docDefaults and the
 * basedOn chain, so that matching sees the weight and slant Word would apply. They then write each
 * changed part back by deleting its zip entry and creating it again.
 */
using System.IO.Compression;
using System.Xml.Linq;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

internal static class WordFormattingOnlySubstitution {
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Apply leaves alone any run nested anywhere under an element in this namespace.
    /// </summary>
    private static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    /// <summary>
    /// Mutates the archive at path and returns one usage per matched candidate, whose
    /// FormattingOnlyRanges equals the number of locations recorded for it.
    /// </summary>
    public static IReadOnlyList<FontSubstitutionUsage> Apply(string path, IReadOnlyList<FontSubstitutionCandidate> candidates) {
        TemporaryOfficeCopy.Validate(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        var styles = Styles(zip);
        // The first paragraph style flagged default (w:default of 1, true or on) is used for
        // paragraphs without w:pStyle; the id Normal is the fallback when no style is flagged.
        var defaultStyle = styles.FirstOrDefault(pair => (string?)pair.Value.Attribute(W + "type") == "paragraph" && (string?)pair.Value.Attribute(W + "default") is "1" or "true" or "on").Key ?? "Normal";
        // This is null when styles.xml or any element on the path is missing; Toggle then yields
        // null, so the defaults count as neither bold nor italic.
        var defaults = zip.GetEntry("word/styles.xml") is {} stylesEntry ? Read(stylesEntry).Root?.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr") : null;
        var used = new Dictionary<FontSubstitutionCandidate, List<string>>();
        // ToArray takes a snapshot of the entries because changed parts are deleted and created
        // again inside this loop.
        foreach (var entry in zip.Entries.Where(entry => IsStory(entry.FullName)).ToArray()) {
            var story = Read(entry);
            var changed = false;
            var paragraphIndex = 0;
            // paragraphIndex counts every w:p in document order, including paragraphs nested in
            // tables or text boxes, so reported positions are 1-based over that order.
            foreach (var paragraph in story.Descendants(W + "p")) {
                paragraphIndex++;
                var paragraphStyle = (string?)paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val") ?? defaultStyle;
                // Targets are the paragraph mark's rPr followed by the rPr of runs whose innermost
                // paragraph is this one, so a run in a nested paragraph is handled once, under its
                // own paragraph. Runs inside math and runs with any visible character are
                // excluded, which leaves empty, whitespace or control runs.
                var targets = paragraph.Elements(W + "pPr").Elements(W + "rPr").Concat(paragraph.Descendants(W + "r").Where(run => run.Ancestors(W + "p").First() == paragraph && !run.Ancestors().Any(node => node.Name.Namespace == M) && IncompatibleGlyphFallback.VisibleCharacters(string.Concat(run.Descendants(W + "t").Select(text => text.Value))) == 0).Elements(W + "rPr"));
                var runIndex = 0;
                foreach (var properties in targets) {
                    // runIndex also counts targets without w:rFonts that are skipped below; a
                    // paragraph-mark rPr comes first in the sequence.
                    runIndex++;
                    if (properties.Element(W + "rFonts") is not { } fonts) continue;
                    var runStyle = (string?)properties.Element(W + "rStyle")?.Attribute(W + "val");
                    // An explicit toggle on the target wins; otherwise the value is docDefaults
                    // XOR the paragraph-style chain XOR the run-style chain. For example, bold in
                    // docDefaults and in the paragraph style with no run style gives true ^ true ^
                    // false, which is not bold.
                    var bold = Toggle(properties, "b") ?? (Toggle(defaults, "b") ?? false) ^ StyleToggle(paragraphStyle, "b", styles) ^ StyleToggle(runStyle, "b", styles);
                    var italic = Toggle(properties, "i") ?? (Toggle(defaults, "i") ?? false) ^ StyleToggle(paragraphStyle, "i", styles) ^ StyleToggle(runStyle, "i", styles);
                    foreach (var candidate in candidates.Where(font => !font.IsTargetedSymbol && !font.IsAlreadyTarget)) {
                        // Each of the four script channels is checked on its own; every matching
                        // channel is rewritten and the others keep their font.
                        var attributes = new[] { "ascii", "hAnsi", "eastAsia", "cs" }.Select(channel => fonts.Attribute(W + channel)).Where(attribute => attribute is not null && OfficeFontSubstitutionPlanner.Matches(candidate, attribute.Value, bold, italic)).ToArray();
                        if (attributes.Length == 0) continue;
                        foreach (var attribute in attributes) attribute!.Value = candidate.ReplacementFamily;
                        if (!used.TryGetValue(candidate, out var locations)) used.Add(candidate, locations = []);
                        var role = properties.Parent?.Name == W + "pPr" ? "paragraph mark" : "empty/whitespace/control run";
                        // The reported style is the run style when there is one, otherwise the
                        // paragraph style, including the default one.
                        locations.Add($"{entry.FullName}: paragraph {paragraphIndex}, {role} {runIndex}, style {runStyle ?? paragraphStyle}");
                        changed = true;
                    }
                }
            }
            if (!changed) continue;
            var name = entry.FullName;
            entry.Delete();
            using var target = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            // Saving with DisableFormatting, together with PreserveWhitespace in Read, writes the
            // XML without re-indenting it.
            story.Save(target, SaveOptions.DisableFormatting);
        }
        return used
            .Select(pair => new FontSubstitutionUsage(pair.Key, 0, pair.Value.Count, pair.Key.OriginalPdfPages, Array.Empty<string>()) {
                FormattingOnlyRanges = pair.Value.Count,
                FormattingLocations = pair.Value
            })
            .ToArray();
    }

    /// <summary>
    /// Collects the style ids the document can use: Normal, the default paragraph and character
    /// styles, the default table style only when a table exists, and every pStyle, rStyle and
    /// tblStyle value in any story. It then adds all basedOn ancestors of those.
    /// </summary>
    public static IReadOnlySet<string> ReferencedStyles(string path) {
        using var zip = ZipFile.OpenRead(path);
        var styles = Styles(zip);
        var relevant = new HashSet<string>(StringComparer.Ordinal) { "Normal" };
        var stories = zip.Entries.Where(entry => IsStory(entry.FullName)).Select(Read).ToArray();
        var hasTables = stories.Any(story => story.Descendants(W + "tbl").Any());
        foreach (var style in styles.Where(pair => (string?)pair.Value.Attribute(W + "default") is "1" or "true" or "on"))
            if ((string?)style.Value.Attribute(W + "type") is "paragraph" or "character" || (hasTables && (string?)style.Value.Attribute(W + "type") == "table")) relevant.Add(style.Key);
        foreach (var node in stories.SelectMany(story => story.Descendants()).Where(node => node.Name == W + "pStyle" || node.Name == W + "rStyle" || node.Name == W + "tblStyle"))
            if ((string?)node.Attribute(W + "val") is { } id) relevant.Add(id);
        var queue = new Queue<string>(relevant);
        while (queue.TryDequeue(out var id)) if (styles.TryGetValue(id, out var style) && (string?)style.Element(W + "basedOn")?.Attribute(W + "val") is { } basedOn && relevant.Add(basedOn)) queue.Enqueue(basedOn);
        return relevant;
    }

    /// <summary>
    /// Each matched style and candidate pair yields its own usage with a count of one; only
    /// candidates that allow style substitution are considered.
    /// </summary>
    public static IReadOnlyList<FontSubstitutionUsage> ApplyReferencedStyles(string path, IReadOnlyList<FontSubstitutionCandidate> candidates) {
        TemporaryOfficeCopy.Validate(path);
        // ReferencedStyles opens and disposes its own read-only handle before the archive is
        // opened here for update.
        var relevant = ReferencedStyles(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        var entry = zip.GetEntry("word/styles.xml"); if (entry is null) return Array.Empty<FontSubstitutionUsage>();
        var document = Read(entry);
        // Styles come from this same document rather than from Styles, so the attribute edits land
        // in the tree that is saved back.
        var styles = document.Descendants(W + "style").Where(style => style.Attribute(W + "styleId") is not null).ToDictionary(style => (string)style.Attribute(W + "styleId")!, StringComparer.Ordinal);
        var defaults = document.Root?.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr");
        var usages = new List<FontSubstitutionUsage>();
        foreach (var (id, style) in styles.Where(pair => relevant.Contains(pair.Key))) {
            var fonts = style.Element(W + "rPr")?.Element(W + "rFonts"); if (fonts is null) continue;
            // With no run to override them, bold and italic come from docDefaults XOR the style's
            // own basedOn chain.
            var bold = (Toggle(defaults, "b") ?? false) ^ StyleToggle(id, "b", styles); var italic = (Toggle(defaults, "i") ?? false) ^ StyleToggle(id, "i", styles);
            foreach (var candidate in candidates.Where(item => item.AllowStyleSubstitution && !item.IsTargetedSymbol && !item.IsAlreadyTarget)) {
                var attributes = new[] { "ascii", "hAnsi", "eastAsia", "cs" }.Select(channel => fonts.Attribute(W + channel)).Where(attribute => attribute is not null && OfficeFontSubstitutionPlanner.Matches(candidate, attribute.Value, bold, italic)).ToArray();
                if (attributes.Length == 0) continue;
                foreach (var attribute in attributes) attribute!.Value = candidate.ReplacementFamily;
                var location = $"Referenced Word style: {((string?)style.Element(W + "name")?.Attribute(W + "val") ?? id)} (ID {id})";
                usages.Add(new FontSubstitutionUsage(candidate, 0, 1, candidate.OriginalPdfPages, new[] { location }) { FormattingOnlyRanges = 1, FormattingLocations = new[] { location } });
            }
        }
        // styles.xml is rewritten only when at least one usage was recorded.
        if (usages.Count > 0) {
            entry.Delete(); using var target = zip.CreateEntry("word/styles.xml", CompressionLevel.Optimal).Open(); document.Save(target, SaveOptions.DisableFormatting);
        }
        return usages;
    }

    /// <summary>
    /// Maps each styleId to its w:style element using ordinal, case-sensitive keys; styles without
    /// a styleId are dropped, and a repeated styleId makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, XElement> Styles(ZipArchive zip) =>
        zip.GetEntry("word/styles.xml") is { } entry
            ? Read(entry).Descendants(W + "style").Where(style => style.Attribute(W + "styleId") is not null).ToDictionary(style => (string)style.Attribute(W + "styleId")!, StringComparer.Ordinal)
            : new Dictionary<string, XElement>();

    /// <summary>
    /// Walks the basedOn chain from id and flips the result for each style whose rPr turns the
    /// property on, so toggles cancel in pairs: a style and its base that are both bold give false.
    /// An explicit off does not flip the result. A null or unknown id ends the walk, and revisiting
    /// an id throws.
    /// </summary>
    private static bool StyleToggle(string? id, string name, IReadOnlyDictionary<string, XElement> styles) {
        var seen = new HashSet<string>(StringComparer.Ordinal); var enabled = false;
        while (id is not null && styles.TryGetValue(id, out var style)) {
            if (!seen.Add(id)) throw new InvalidDataException("Cyclic Word style inheritance in formatting-only substitution.");
            if (Toggle(style.Element(W + "rPr"), name) == true) enabled = !enabled;
            id = (string?)style.Element(W + "basedOn")?.Attribute(W + "val");
        }
        return enabled;
    }

    /// <summary>
    /// Gives null when the element is absent, false when w:val is 0, false or off, and true
    /// otherwise, including when w:val is missing.
    /// </summary>
    private static bool? Toggle(XElement? properties, string name) => properties?.Element(W + name) is not { } toggle ? null : (string?)toggle.Attribute(W + "val") is not ("0" or "false" or "off");

    /// <summary>
    /// Besides the three fixed parts, any name starting with word/header or word/footer and ending
    /// in .xml counts as a story.
    /// </summary>
    private static bool IsStory(string name) =>
        name == "word/document.xml" || name == "word/footnotes.xml" || name == "word/endnotes.xml" ||
        (name.StartsWith("word/header", StringComparison.Ordinal) || name.StartsWith("word/footer", StringComparison.Ordinal)) && name.EndsWith(".xml", StringComparison.Ordinal);

    /// <summary>
    /// PreserveWhitespace keeps whitespace-only text, such as a lone space in w:t, which affects
    /// the visible-character test in Apply.
    /// </summary>
    private static XDocument Read(ZipArchiveEntry entry) { using var stream = entry.Open(); return XDocument.Load(stream, LoadOptions.PreserveWhitespace); }
}
