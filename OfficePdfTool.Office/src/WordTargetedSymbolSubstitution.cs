/*
 * Searches a Word document for single characters listed in the candidates and sets their font to
 * each candidate's replacement family. It reads every story-range chain and the text frames of
 * shapes in the main story and in each section's headers and footers. Text ranges containing a
 * target are halved recursively until one character remains. That character is renamed only if it
 * is outside an equation and the planner accepts it, then its text and formatting are re-read to
 * confirm nothing else changed. Each change is recorded per candidate, and COM references are
 * released through nested ComObjects scopes.
 */
using System.Runtime.InteropServices;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

/// <summary>
/// Replaces the font of single, non-equation Word characters whose glyphs are missing
/// with the planned fallback family, verifying that text and formatting are preserved.
/// </summary>
internal static class WordTargetedSymbolSubstitution
{
    /// <summary>
    /// Returns one usage per candidate that was changed at least once; candidates with no hits are
    /// left out, and both count arguments carry the number of recorded locations. Any failed
    /// isolation or verification throws InvalidDataException and ends the whole pass.
    /// </summary>
    public static IReadOnlyList<FontSubstitutionUsage> Apply(
        dynamic document,
        IReadOnlyList<FontSubstitutionCandidate> candidates,
        List<string> warnings,
        Action<string>? trace = null)
    {
        if (candidates.Count == 0)
        {
            return [];
        }

        // Keyed by the candidate itself, so two equal candidates make ToDictionary throw
        // ArgumentException before any document access.
        var locations = candidates.ToDictionary(
            static font => font,
            static _ => new List<SymbolSubstitutionLocation>());
        var skippedEquations = 0;

        using var owned = new ComObjects();
        dynamic storyRanges = owned.Hold(document.StoryRanges);
        // Story indexes 1 to 17 are tried with 4 skipped; an index Word rejects with low HResult
        // word 5941 is passed over instead of failing the pass.
        for (var index = 1; index <= 17; index++)
        {
            if (index == 4)
            {
                continue;
            }

            dynamic? range;
            try
            {
                range = storyRanges[index];
            }
            catch (COMException exception) when ((exception.HResult & 0xFFFF) == 5941)
            {
                continue;
            }

            // Counts the links of this story's NextStoryRange chain, bounding it at 10,000 and
            // numbering each link in the area label.
            var guard = 0;
            while (range is not null)
            {
                // The per-link scope releases the current range at the end of the iteration, after
                // NextStoryRange has already been read from it.
                using var rangeOwned = new ComObjects();
                var current = rangeOwned.Hold(range);
                if (++guard > 10_000)
                {
                    throw new InvalidDataException("Targeted symbol story traversal exceeded its safety bound.");
                }

                Inspect(current, $"Word story {index}, chain {guard}", candidates, locations, warnings, trace, ref skippedEquations);
                range = current.NextStoryRange;
            }
        }

        // Shape text frames are walked separately: first the main-story shapes, then each
        // section's header and footer shapes.
        dynamic shapes = owned.Hold(document.Shapes);
        InspectShapes(shapes, "Main-story shapes", 0, candidates, locations, warnings, trace, ref skippedEquations);

        dynamic sections = owned.Hold(document.Sections);
        var sectionCount = (int)sections.Count;
        for (var sectionIndex = 1; sectionIndex <= sectionCount; sectionIndex++)
        {
            using var sectionOwned = new ComObjects();
            var section = sectionOwned.Hold(sections[sectionIndex]);
            // Visits the headers before the footers of the same section.
            foreach (var footer in new[] { false, true })
            {
                using var areaOwned = new ComObjects();
                var headersFooters = areaOwned.Hold(footer ? section.Footers : section.Headers);
                for (var itemIndex = 1; itemIndex <= (int)headersFooters.Count; itemIndex++)
                {
                    using var itemOwned = new ComObjects();
                    var headerFooter = itemOwned.Hold(headersFooters[itemIndex]);
                    // Header or footer entries that do not exist are skipped before their Shapes
                    // collection is read.
                    if (!(bool)headerFooter.Exists)
                    {
                        continue;
                    }

                    var headerFooterShapes = itemOwned.Hold(headerFooter.Shapes);
                    InspectShapes(headerFooterShapes, $"Section {sectionIndex} {(footer ? "footer" : "header")} shapes", 0, candidates, locations, warnings, trace, ref skippedEquations);
                }
            }
        }

        if (skippedEquations > 0)
        {
            warnings.Add($"Targeted glyph pass left {skippedEquations} equation occurrences unchanged (default equation policy).");
        }

        // Only positive pages are kept, deduplicated and sorted; for example, locations on pages
        // 3, 1 and 3 plus one with a null page give [1, 3]. Areas are deduplicated in first-seen
        // order.
        return candidates
            .Where(font => locations[font].Count > 0)
            .Select(font =>
            {
                var found = locations[font];
                return new FontSubstitutionUsage(
                    font,
                    found.Count,
                    found.Count,
                    found.Where(item => item.Page > 0).Select(item => item.Page!.Value).Distinct().Order().ToArray(),
                    found.Select(item => item.Area).Distinct().ToArray())
                {
                    SymbolLocations = found.ToArray()
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Snapshots ten font properties in a fixed order so that values read before and after the
    /// rename can be compared position by position with SequenceEqual.
    /// </summary>
    private static object?[] Formatting(dynamic value) =>
    [
        value.Size,
        value.Bold,
        value.Italic,
        value.Underline,
        value.Color,
        value.Superscript,
        value.Subscript,
        value.Spacing,
        value.Scaling,
        value.Position
    ];

    private static void Inspect(
        dynamic story,
        string area,
        IReadOnlyList<FontSubstitutionCandidate> candidates,
        Dictionary<FontSubstitutionCandidate, List<SymbolSubstitutionLocation>> locations,
        List<string> warnings,
        Action<string>? trace,
        ref int skippedEquations)
    {
        // Traces the area label, then starts the bisection of the story at depth 0.
        trace?.Invoke($"Inspecting targeted symbols: {area}");
        InspectRange(story, 0, candidates, locations, warnings, trace, area, ref skippedEquations);
    }

    private static void InspectRange(
        dynamic value,
        int depth,
        IReadOnlyList<FontSubstitutionCandidate> candidates,
        Dictionary<FontSubstitutionCandidate, List<SymbolSubstitutionLocation>> locations,
        List<string> warnings,
        Action<string>? trace,
        string area,
        ref int skippedEquations)
    {
        // Each level roughly halves the range, so an int-sized range reaches a single character
        // well before depth 32.
        if (depth > 32)
        {
            throw new InvalidDataException("Targeted symbol range traversal exceeded its safety bound.");
        }

        var start = (int)value.Start;
        var end = (int)value.End;
        if (end <= start)
        {
            return;
        }

        // A null Text is treated as empty, which lets the check below prune the range.
        string text = value.Text ?? string.Empty;
        // Ranges with no target character return immediately, so only branches that contain a
        // candidate are split further.
        if (!candidates.Any(candidate => text.Contains(candidate.TargetCharacter, StringComparison.Ordinal)))
        {
            return;
        }

        using var ownership = new ComObjects();
        if (end - start > 1)
        {
            // Example: start 10 and end 15 give middle 12, so the halves are [10,12) and [12,15).
            var middle = start + (end - start) / 2;
            var first = ownership.Hold(value.Duplicate);
            dynamic second = ownership.Hold(value.Duplicate);
            first.SetRange(start, middle);
            second.SetRange(middle, end);
            // If Word adjusts either half's bounds, characters could be missed or inspected twice,
            // so the split is rejected.
            if ((int)first.Start != start || (int)first.End != middle || (int)second.Start != middle || (int)second.End != end)
            {
                throw new InvalidDataException("Word did not accept the bounded symbol search range.");
            }

            InspectRange(first, depth + 1, candidates, locations, warnings, trace, area, ref skippedEquations);
            InspectRange(second, depth + 1, candidates, locations, warnings, trace, area, ref skippedEquations);
            return;
        }

        // A one-position range whose text contains a target but does not equal it throws rather
        // than renaming more than one character.
        if (!candidates.Any(candidate => text == candidate.TargetCharacter))
        {
            throw new InvalidDataException("An incompatible glyph could not be isolated safely in a single Word character range.");
        }

        dynamic oMaths = ownership.Hold(value.OMaths);
        // A character inside any equation is counted and left untouched.
        if ((int)oMaths.Count > 0)
        {
            skippedEquations++;
            return;
        }

        dynamic font = ownership.Hold(value.Font);
        // The first candidate that TargetsGlyph accepts wins and later candidates are not tried.
        // Bold and Italic count as set only when they read -1, and the last argument is always
        // false.
        foreach (var candidate in candidates)
        {
            if (!OfficeFontSubstitutionPlanner.TargetsGlyph(
                candidate,
                (string)value.Text,
                (string)font.Name,
                (int)font.Bold == -1,
                (int)font.Italic == -1,
                false))
            {
                continue;
            }

            // Formatting and page are read before the rename so they describe the original
            // character.
            var formatting = Formatting(font);
            int page = (int)value.Information[3];
            font.Name = candidate.ReplacementFamily;
            string replacement = value.Text;
            // After the rename, the text must still be the target, the family must match the
            // replacement, and all ten formatting values must be unchanged; otherwise it throws.
            if (replacement != candidate.TargetCharacter || !OfficeFontSubstitutionPlanner.SameFamily((string)font.Name, candidate.ReplacementFamily) || !formatting.SequenceEqual(Formatting(font)))
            {
                throw new InvalidDataException("Word did not preserve the targeted symbol's text or character formatting.");
            }

            // A non-positive page is stored as null, which keeps it out of the page list built in
            // Apply. The range is half-open [start,end).
            locations[candidate].Add(new SymbolSubstitutionLocation(page > 0 ? page : null, area, start, end));
            trace?.Invoke($"{candidate.GlyphLabel}: {candidate.PdfFontName} -> {candidate.ReplacementFace}; page {page}; {area}; range [{start},{end}).");
            return;
        }
    }

    private static void InspectShapes(
        dynamic shapes,
        string area,
        int depth,
        IReadOnlyList<FontSubstitutionCandidate> candidates,
        Dictionary<FontSubstitutionCandidate, List<SymbolSubstitutionLocation>> locations,
        List<string> warnings,
        Action<string>? trace,
        ref int skippedEquations)
    {
        if (depth > 32)
        {
            throw new InvalidDataException("Targeted symbol shape groups are nested too deeply.");
        }

        // Shapes are indexed from 1, and Count is read again on every iteration.
        for (var index = 1; index <= (int)shapes.Count; index++)
        {
            using var owned = new ComObjects();
            var shape = owned.Hold(shapes[index]);
            int shapeType;
            try
            {
                shapeType = (int)shape.Type;
            }
            catch (COMException exception)
            {
                warnings.Add($"Targeted symbols: {area} {index} is inaccessible (0x{exception.HResult:X8}); story ranges were inspected and strict preflight remains mandatory.");
                continue;
            }

            // Type 6 is walked through GroupItems one level deeper, with the group index appended
            // to the area label.
            if (shapeType == 6)
            {
                dynamic items = owned.Hold(shape.GroupItems);
                InspectShapes(items, $"{area} / group {index}", depth + 1, candidates, locations, warnings, trace, ref skippedEquations);
            }
            else if (shapeType is 1 or 2 or 17)
            {
                dynamic textFrame = owned.Hold(shape.TextFrame);
                if ((int)textFrame.HasText != 0)
                {
                    dynamic textRange = owned.Hold(textFrame.TextRange);
                    Inspect(textRange, $"{area} / shape {index}", candidates, locations, warnings, trace, ref skippedEquations);
                }
            }
        }
    }
}
