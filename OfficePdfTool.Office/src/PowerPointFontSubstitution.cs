/*
 * Replaces font families in the text of an open PowerPoint presentation through its COM object
 * model and records where each replacement happened. Apply first walks each slide's own shapes,
 * then scans each master and layout shown behind at least one slide once, tagged with all the
 * slides that display it. Shapes descends through groups and table cells and hands each shape to
 * Text, which edits fonts run by run or character by character. Text reports counts, pages and a
 * location label to the shared SubstitutionUsageCollector. COM objects fetched along the way are
 * held in ComObjects scopes and released when each scope ends.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Office
{
    static class PowerPointFontSubstitution
    {
        public static IReadOnlyList<FontSubstitutionUsage> Apply(dynamic presentation, IReadOnlyList<FontSubstitutionCandidate> candidates)
        {
            // Candidates flagged UseExplicitMetafileFace take no part; if none remain, the
            // presentation is not touched and an empty list is returned.
            candidates = candidates.Where(font => !font.UseExplicitMetafileFace).ToArray();
            if (candidates.Count == 0)
            {
                return [];
            }

            var usage = new SubstitutionUsageCollector(candidates);
            using var owned = new ComObjects();
            var slides = owned.Hold(presentation.Slides);
            // Maps a master or layout key to the first COM object seen for it and the slides that
            // display it; a repeated key only appends its slide and keeps the stored object.
            var masters = new Dictionary<string, (dynamic Shape, List<int> Pages)>();
            void AddOwner(string key, object owner, int slide)
            {
                if (!masters.TryGetValue(key, out var entry))
                {
                    entry = (owner, new List<int>());
                }
                entry.Pages.Add(slide);
                masters[key] = entry;
            }
            // PowerPoint collections are 1-based, so indexes run from 1 to Count inclusive.
            for (int slideIndex = 1; slideIndex <= (int)slides.Count; slideIndex++)
            {
                using var slideOwned = new ComObjects();
                var slide = slideOwned.Hold(slides[slideIndex]);
                Shapes(slideOwned.Hold(slide.Shapes), new[] { slideIndex }, "Slide shapes", candidates, usage, false, 0);
                // Only slides that show master graphics register their master and layout, so other
                // slides get no inherited text attributed to them.
                if ((int)slide.DisplayMasterShapes != 0)
                {
                    // Held by the outer scope rather than slideOwned, because the dictionary keeps
                    // these objects until the second loop, after this slide's scope has been
                    // disposed.
                    var master = owned.Hold(slide.Master);
                    var layout = owned.Hold(slide.CustomLayout);
                    AddOwner("master:" + (string)master.Name, master, slideIndex);
                    // The layout key joins the master name with the layout index, so equal layout
                    // indexes under differently named masters stay apart.
                    AddOwner("layout:" + (string)master.Name + ":" + ((int)layout.Index).ToString(), layout, slideIndex);
                }
            }
            // Each master or layout is scanned once with inherited set, and its usage is
            // attributed to every slide in its list; a layout shown on slides 2 and 5 reports
            // pages [2, 5].
            foreach (var (key, owner) in masters)
            {
                using var masterOwned = new ComObjects();
                Shapes(masterOwned.Hold(owner.Shape.Shapes), owner.Pages, key, candidates, usage, true, 0);
            }
            return usage.Build();
        }

        private static void Shapes(dynamic collection, IReadOnlyList<int> pages, string area, IReadOnlyList<FontSubstitutionCandidate> candidates, SubstitutionUsageCollector usage, bool inherited, int depth)
        {
            // Depth grows by one per nested group, so reaching a 33rd nested group level throws
            // instead of recursing further.
            if (depth > 32)
            {
                throw new InvalidDataException("PowerPoint shape groups are nested too deeply.");
            }
            for (int index = 1; index <= (int)collection.Count; index++)
            {
                using var shapeOwned = new ComObjects();
                dynamic shape = shapeOwned.Hold(collection[index]);
                if ((int)shape.Visible == 0)
                {
                    continue;
                }
                // On masters and layouts, shapes of type 14 are skipped entirely, including any
                // table or text they carry.
                if (inherited && (int)shape.Type == 14)
                {
                    continue;
                }
                // Type 6 shapes are walked through GroupItems with a " / group" suffix; the group
                // shape itself still falls through to the table and text checks below.
                if ((int)shape.Type == 6)
                {
                    Shapes(shapeOwned.Hold(shape.GroupItems), pages, area + " / group", candidates, usage, inherited, depth + 1);
                }
                // Each cell's shape is handled under a " / table" label; the table shape itself
                // still reaches Text afterwards.
                if ((int)shape.HasTable != 0)
                {
                    dynamic table = shapeOwned.Hold(shape.Table);
                    dynamic rows = shapeOwned.Hold(table.Rows);
                    dynamic columns = shapeOwned.Hold(table.Columns);
                    for (int row = 1; row <= (int)rows.Count; row++)
                    {
                        for (int column = 1; column <= (int)columns.Count; column++)
                        {
                            using var cellOwned = new ComObjects();
                            dynamic cell = cellOwned.Hold(table.Cell(row, column));
                            Text(cellOwned.Hold(cell.Shape), pages, area + " / table", candidates, usage);
                        }
                    }
                }
                Text(shape, pages, area, candidates, usage);
            }
        }

        private static void Text(dynamic shape, IReadOnlyList<int> pages, string area, IReadOnlyList<FontSubstitutionCandidate> candidates, SubstitutionUsageCollector usage)
        {
            if ((int)shape.HasTextFrame == 0)
            {
                return;
            }
            using var owned = new ComObjects();
            var textFrame = owned.Hold(shape.TextFrame);
            if ((int)textFrame.HasText == 0)
            {
                return;
            }
            var textRange = owned.Hold(textFrame.TextRange);
            var runs = owned.Hold(textRange.Runs());
            // Runs are visited from last to first, so any run index still to be used lies before
            // every run already edited.
            for (int index = (int)runs.Count; index >= 1; index--)
            {
                using var runOwned = new ComObjects();
                var run = runOwned.Hold(textRange.Runs(index, 1));
                var font = runOwned.Hold(run.Font);
                // Only -1 counts as bold or italic; any other value counts as false.
                bool bold = (int)font.Bold == -1, italic = (int)font.Italic == -1;
                foreach (var candidate in candidates)
                {
                    // A candidate with restricted characters is applied per matching character,
                    // judged by that character's own family and style rather than the run's.
                    if (candidate.RestrictedSourceCharacters.Length > 0)
                    {
                        string text = (string)run.Text;
                        for (int offset = text.Length - 1; offset >= 0; offset--)
                        {
                            if (!candidate.RestrictedSourceCharacters.Contains(text[offset]))
                            {
                                continue;
                            }
                            using var characterOwned = new ComObjects();
                            // Characters takes a 1-based start, hence offset + 1.
                            var character = characterOwned.Hold(run.Characters(offset + 1, 1));
                            var characterFont = characterOwned.Hold(character.Font);
                            string? characterFamily = (string)characterFont.Name;
                            bool characterBold = (int)characterFont.Bold == -1, characterItalic = (int)characterFont.Italic == -1;
                            if (!OfficeFontSubstitutionPlanner.Matches(candidate, characterFamily, characterBold, characterItalic))
                            {
                                continue;
                            }
                            characterFont.Name = candidate.ReplacementFamily;
                            // The character and its family are read back after the assignment; a
                            // changed character or a family that SameFamily rejects aborts the
                            // whole pass with an exception.
                            if (((string)character.Text) != text[offset].ToString() || !OfficeFontSubstitutionPlanner.SameFamily((string)characterFont.Name, candidate.ReplacementFamily))
                            {
                                throw new InvalidDataException("PowerPoint did not preserve the restricted source character and font assignment.");
                            }
                            // The label adds offset to run.Start: for a run starting at 5, offset
                            // 2 is reported as character 7.
                            usage.Add(candidate, 1, pages, area + $" / character {((int)run.Start) + offset}", false);
                        }
                        // Such a candidate never falls through to whole-run replacement.
                        continue;
                    }
                    // For a targeted symbol only '×' characters are examined, each checked by
                    // TargetsMultiplicationSign against its own text, family and style, then read
                    // back as above.
                    if (candidate.IsTargetedSymbol)
                    {
                        string text = (string)run.Text;
                        for (int offset = text.Length - 1; offset >= 0; offset--)
                        {
                            if (text[offset] != '×')
                            {
                                continue;
                            }
                            using var characterOwned = new ComObjects();
                            var character = characterOwned.Hold(run.Characters(offset + 1, 1));
                            var characterFont = characterOwned.Hold(character.Font);
                            string? characterSymbol = (string)character.Text;
                            string? characterFamily = (string)characterFont.Name;
                            bool characterBold = (int)characterFont.Bold == -1, characterItalic = (int)characterFont.Italic == -1;
                            if (!OfficeFontSubstitutionPlanner.TargetsMultiplicationSign(candidate, characterSymbol, characterFamily, characterBold, characterItalic, false))
                            {
                                continue;
                            }
                            characterFont.Name = candidate.ReplacementFamily;
                            if (((string)character.Text) != "×" || !OfficeFontSubstitutionPlanner.SameFamily((string)characterFont.Name, candidate.ReplacementFamily))
                            {
                                throw new InvalidDataException("PowerPoint did not preserve the targeted multiplication sign and font assignment.");
                            }
                            usage.Add(candidate, 1, pages, area + $" / character {((int)run.Start) + offset}", false);
                        }
                        continue;
                    }
                    // Latin, East Asian and complex-script names are tested independently against
                    // the run's style read before the candidate loop; names are read fresh, so a
                    // family set by an earlier candidate is what later candidates see.
                    bool replaced = false;
                    if (OfficeFontSubstitutionPlanner.Matches(candidate, (string)font.Name, bold, italic))
                    {
                        font.Name = candidate.ReplacementFamily;
                        replaced = true;
                    }
                    if (OfficeFontSubstitutionPlanner.Matches(candidate, (string)font.NameFarEast, bold, italic))
                    {
                        font.NameFarEast = candidate.ReplacementFamily;
                        replaced = true;
                    }
                    if (OfficeFontSubstitutionPlanner.Matches(candidate, (string)font.NameComplexScript, bold, italic))
                    {
                        font.NameComplexScript = candidate.ReplacementFamily;
                        replaced = true;
                    }
                    if (replaced)
                    {
                        // One usage entry per run, counting its full Length even when only one of
                        // the three names matched.
                        usage.Add(candidate, (int)run.Length, pages, area, false);
                    }
                }
            }
        }
    }
}
