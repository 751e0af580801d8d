/*
 * Replaces unresolved font families with their replacement family across a Word document reached
 * through late-bound COM. It covers story-range chains for types 1 to 17 except 4, and the anchor
 * paragraphs and text frames of main-story shapes and of existing section headers and footers,
 * recursing into groups. ReplaceUniform checks each range and bisects ranges whose reported font
 * properties are mixed, then ChangeChannels rewrites the script channels that match. Each
 * substitution is recorded in one shared SubstitutionUsageCollector with its visible-character
 * count and page span. Candidates flagged as targeted symbols go to
 * WordTargetedSymbolSubstitution, whose results follow the collector's in the returned array.
 */
using System.Runtime.InteropServices;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

internal static class WordFontSubstitution
{
    public static IReadOnlyList<FontSubstitutionUsage> Apply(
        object document,
        IReadOnlyList<FontSubstitutionCandidate> candidates,
        List<string> warnings,
        Action<string>? trace = null)
    {
        // Candidates already at the target or flagged as targeted symbols are excluded from this
        // pass, but the collector still receives the full candidate list.
        var fonts = candidates.Where(font => !font.IsAlreadyTarget && !font.IsTargetedSymbol).ToArray();
        var usage = new SubstitutionUsageCollector(candidates);
        using var com = new ComObjects();
        dynamic doc = document;
        trace?.Invoke("Starting unresolved-family styles and ranges.");
        var linkedStories = com.Hold(doc.StoryRanges);

        // Story types are probed by index. A COMException whose low 16 bits are 5941 skips that
        // type, and any other COM error propagates out of Apply.
        for (var storyType = 1; storyType <= 17; storyType++)
        {
            if (storyType == 4) continue;
            object? story;
            try { story = linkedStories[storyType]; }
            catch (COMException ex) when ((ex.HResult & 0xffff) == 5941) { continue; }
            // Each type is a linked chain followed through NextStoryRange until null, and the
            // counter throws after 10000 links so a cyclic chain cannot loop forever.
            var linkSafety = 0;
            while (story is not null)
            {
                // A fresh scope per link ties each held range to this iteration, and the scope is
                // disposed before the next link is processed.
                using var item = new ComObjects();
                var held = (object)item.Hold(story);
                if (++linkSafety > 10000)
                    throw new InvalidDataException("Word linked-story traversal exceeded its safety bound.");
                ReplaceRange(held, $"Word story {storyType}", fonts, usage);
                story = ((dynamic)held).NextStoryRange;
            }
        }

        trace?.Invoke("Completed unresolved-family stories; inspecting shapes.");
        // Shape traversal starts at depth 0 for the main story here and again for every header and
        // footer part below.
        Shapes((object)com.Hold(doc.Shapes), "Main-story shape", fonts, usage, warnings, 0);
        var sections = com.Hold(doc.Sections);
        for (var section = 1; section <= (int)sections.Count; section++)
        {
            using var item = new ComObjects();
            var current = item.Hold(sections[section]);
            // false selects Headers and true selects Footers, so each section visits its headers
            // before its footers.
            foreach (var headerFooter in new[] { false, true })
            {
                using var kind = new ComObjects();
                var parts = kind.Hold(headerFooter ? current.Footers : current.Headers);
                for (var partIndex = 1; partIndex <= (int)parts.Count; partIndex++)
                {
                    using var partItem = new ComObjects();
                    var part = partItem.Hold(parts[partIndex]);
                    // Parts whose Exists is false are skipped before their Shapes collection is
                    // touched.
                    if (!(bool)part.Exists) continue;
                    Shapes(
                        (object)partItem.Hold(part.Shapes),
                        $"Section {section} {(headerFooter ? "footer" : "header")} shape",
                        fonts,
                        usage,
                        warnings,
                        0);
                }
            }
        }

        // Usage is built before the targeted-symbol pass runs on the same document with only the
        // symbol candidates, and its results are copied after the collector's into one new array.
        var finalUsage = usage.Build();
        var targeted = WordTargetedSymbolSubstitution.Apply(
            document,
            candidates.Where(font => font.IsTargetedSymbol).ToArray(),
            warnings,
            trace);
        var results = new FontSubstitutionUsage[finalUsage.Count + targeted.Count];
        var index = 0;
        foreach (var result in finalUsage) results[index++] = result;
        foreach (var result in targeted) results[index++] = result;
        return results;
    }

    private static void Shapes(
        object collection,
        string area,
        IReadOnlyList<FontSubstitutionCandidate> fonts,
        SubstitutionUsageCollector usage,
        List<string> warnings,
        int depth)
    {
        // Each group level adds one to depth, and going past 32 levels throws instead of
        // descending further.
        if (depth > 32) throw new InvalidDataException("Word shape groups are nested too deeply.");
        dynamic shapes = collection;
        for (var index = 1; index <= (int)shapes.Count; index++)
        {
            using var item = new ComObjects();
            dynamic shape = item.Hold(shapes[index]);
            // The anchor paragraph is handled for every shape, including groups and non-text
            // types. A COM failure here only adds a warning, and the shape is still examined
            // below.
            try
            {
                var anchor = item.Hold(shape.Anchor);
                var paragraphs = item.Hold(anchor.Paragraphs);
                var anchorParagraph = item.Hold(paragraphs[1]);
                ReplaceRange((object)item.Hold(anchorParagraph.Range), $"{area} / anchor paragraph", fonts, usage);
            }
            catch (COMException ex)
            {
                warnings.Add($"{area} {index}: Word could not expose its anchor font (0x{ex.HResult:X8}); final strict preflight remains mandatory.");
            }
            int type;
            // If the shape type cannot be read, the shape is skipped after a warning and none of
            // its text is substituted.
            try { type = (int)shape.Type; }
            catch (COMException ex)
            {
                warnings.Add($"{area} {index}: Word could not expose this shape (0x{ex.HResult:X8}). Story ranges were inspected; inaccessible shape text could not be substituted. Final strict preflight still decides acceptance.");
                continue;
            } // msoGroup = 6
            if (type == 6)
            {
                Shapes((object)item.Hold(shape.GroupItems), $"{area} / group", fonts, usage, warnings, depth + 1);
                continue;
            }
            // Only types 1, 2 and 17 are read for text, and only when the frame's HasText is
            // nonzero.
            if (type is not (1 or 2 or 17)) continue;
            var textFrame = item.Hold(shape.TextFrame);
            if ((int)textFrame.HasText == 0) continue;
            ReplaceRange((object)item.Hold(textFrame.TextRange), area, fonts, usage);
        }
    }

    private static void ReplaceRange(
        object story,
        string area,
        IReadOnlyList<FontSubstitutionCandidate> fonts,
        SubstitutionUsageCollector usage)
    {
        // Forwards directly, so all range handling happens in ReplaceUniform.
        ReplaceUniform(story, area, fonts, usage);
    }

    private static void ReplaceUniform(
        object story,
        string area,
        IReadOnlyList<FontSubstitutionCandidate> fonts,
        SubstitutionUsageCollector usage)
    {
        using var com = new ComObjects();
        dynamic range = story;
        var start = (int)range.Start;
        var end = (int)range.End;
        // Empty or inverted ranges do nothing.
        if (end <= start) return;

        dynamic font = com.Hold(range.Font);
        string[] names = [
            (string)font.NameAscii,
            (string)font.NameOther,
            (string)font.NameFarEast,
            (string)font.NameBi];
        // A candidate survives when any channel names its source family, or when any channel is
        // empty, because an empty name cannot rule the candidate out.
        var matching = fonts.Where(candidate => names.Any(name => string.IsNullOrEmpty(name)
            || OfficeFontSubstitutionPlanner.SameFamily(name, candidate.SourceFamily))).ToArray();
        if (matching.Length == 0) return;

        var bold = (int)font.Bold;
        var italic = (int)font.Italic;
        // An empty channel or a Bold or Italic of 9999999 is treated as mixed formatting. Ranges
        // longer than one character split at the midpoint and each half is rechecked with the
        // narrowed list, so [10,15) becomes [10,12) and [12,15). A mixed single character falls
        // through to the loop below.
        if (names.Any(string.IsNullOrEmpty) || bold == 9999999 || italic == 9999999)
        {
            if (end - start > 1)
            {
                var middle = start + ((end - start) / 2);
                var first = (object)com.Hold(range.Duplicate);
                var second = (object)com.Hold(range.Duplicate);
                ((dynamic)first).SetRange(start, middle);
                ((dynamic)second).SetRange(middle, end);
                ReplaceUniform(first, area, matching, usage);
                ReplaceUniform(second, area, matching, usage);
                return;
            }
        }
        foreach (var candidate in matching)
        {
            // Bold and italic are passed as true only when Word reports -1, and a null name is
            // matched as an empty string.
            if (!names.Any(name => OfficeFontSubstitutionPlanner.Matches(candidate, name ?? "", bold == -1, italic == -1)))
                continue;
            // Usage is recorded only when ChangeChannels reports that it changed a channel.
            if (!ChangeChannels((object)font, candidate)) continue;
            var lastPage = (int)range.Information[3];
            var firstRange = com.Hold(range.Duplicate);
            firstRange.Collapse(1);
            var firstPage = (int)firstRange.Information[3];
            var visible = IncompatibleGlyphFallback.VisibleCharacters((string)range.Text);
            // Pages run from firstPage for lastPage - firstPage + 1 entries, clamped to at least
            // page 1 and one entry. A firstPage of 3 and lastPage of 5 give 3, 4, 5, and a
            // lastPage below firstPage gives firstPage alone. The last flag is true when the range
            // has no visible characters.
            usage.Add(candidate, visible, Enumerable.Range(Math.Max(1, firstPage), Math.Max(1, lastPage - firstPage + 1)), area + $" / range [{start},{end})", visible == 0);
        }
    }

    /// <summary>
    /// Returns true when any channel was set to the replacement family, or throws when an East
    /// Asian change cannot be applied as requested.
    /// </summary>
    private static bool ChangeChannels(object value, FontSubstitutionCandidate candidate)
    {
        dynamic font = value;
        var ascii = (string)font.NameAscii;
        var other = (string)font.NameOther;
        var farEast = (string)font.NameFarEast;
        var bidi = (string)font.NameBi;
        // When the East Asian channel matches, Name is set and the other channels are written back
        // from their saved values unless they also matched, so only the matching channels end up
        // replaced. An empty channel among the others aborts before anything is written.
        if (OfficeFontSubstitutionPlanner.SameFamily(farEast, candidate.SourceFamily))
        {
            if (new[] { ascii, other, bidi }.Any(string.IsNullOrEmpty))
                throw new NotSupportedException("Cannot safely substitute an East Asian font in a range with mixed script font names.");
            font.Name = candidate.ReplacementFamily;
            if (!OfficeFontSubstitutionPlanner.SameFamily(ascii, candidate.SourceFamily)) font.NameAscii = ascii;
            if (!OfficeFontSubstitutionPlanner.SameFamily(other, candidate.SourceFamily)) font.NameOther = other;
            if (!OfficeFontSubstitutionPlanner.SameFamily(bidi, candidate.SourceFamily)) font.NameBi = bidi;
            // The East Asian channel is reread from Word to confirm it took the replacement, and
            // the method throws instead of returning true if it did not.
            if (!OfficeFontSubstitutionPlanner.SameFamily((string)font.NameFarEast, candidate.ReplacementFamily))
                throw new NotSupportedException("Word did not accept Times New Roman for the unresolved East Asian font channel. The original source remains unchanged.");
            return true;
        }
        // Otherwise the ASCII, other and bidirectional channels are each reread and replaced on
        // their own, and the East Asian channel is left alone.
        var changed = false;
        if (OfficeFontSubstitutionPlanner.SameFamily((string)font.NameAscii, candidate.SourceFamily))
        {
            font.NameAscii = candidate.ReplacementFamily;
            changed = true;
        }
        if (OfficeFontSubstitutionPlanner.SameFamily((string)font.NameOther, candidate.SourceFamily))
        {
            font.NameOther = candidate.ReplacementFamily;
            changed = true;
        }
        if (OfficeFontSubstitutionPlanner.SameFamily((string)font.NameBi, candidate.SourceFamily))
        {
            font.NameBi = candidate.ReplacementFamily;
            changed = true;
        }
        return changed;
    }
}
