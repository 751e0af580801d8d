/*
 * Apply opens a temporary presentation copy for update, finds its EMF equation previews through
 * PowerPointEquationPreviews.Previews and runs Edit on the bytes of each preview. Edit walks the
 * EMF records once, tracking which logical font handle is selected and collecting the text drawn
 * with each matched font. Only after the whole walk succeeds does it rewrite the face names in
 * place. Apply then writes the changed previews back and reports, per candidate, the visible
 * characters drawn and the slides involved.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

/// <summary>
/// Names the exact Times New Roman face inside the EMF equation previews of a temporary copy:
/// a logical font whose face is a candidate's source family in the candidate's style gets the
/// candidate's ReplacementFace. Only the candidates with UseExplicitMetafileFace are applied here.
/// </summary>
internal static class PowerPointMetafileSubstitution
{
    /// <summary>
    /// These are record types from the EMF format: EMR_EXTCREATEFONTINDIRECTW, EMR_SELECTOBJECT,
    /// EMR_DELETEOBJECT, EMR_EXTTEXTOUTW and EMR_EOF.
    /// </summary>
    private const int CreateFont = 82, SelectObject = 37, DeleteObject = 40, TextOut = 84, EndOfFile = 14;
    /// <summary>
    /// The face name sits at byte 40 of the font record and spans 64 bytes, which is 32 UTF-16 code
    /// units.
    /// </summary>
    private const int FaceOffset = 40, FaceBytes = 64;

    public static IReadOnlyList<FontSubstitutionUsage> Apply(string path, IReadOnlyList<FontSubstitutionCandidate> fonts, List<string> warnings)
    {
        FontSubstitutionCandidate[] candidates = fonts.Where(font => font.UseExplicitMetafileFace).ToArray();
        if (candidates.Length == 0) return [];
        TemporaryOfficeCopy.Validate(path);
        var usage = new SubstitutionUsageCollector(candidates);
        using ZipArchive package = ZipFile.Open(path, ZipArchiveMode.Update);
        foreach ((string part, int[] slides) in PowerPointEquationPreviews.Previews(package, ".emf"))
        {
            byte[] emf = PowerPointEquationPreviews.Read(package, part);
            IReadOnlyList<MetafileFontEdit> edits = Edit(emf, candidates, message => warnings.Add($"Equation preview /{part}: {message}"));
            if (edits.Count == 0) continue;
            PowerPointEquationPreviews.Write(package, part, emf);
            // Grouping by CandidateKey merges several records for the same candidate into one
            // usage entry for that preview and its slides.
            foreach (IGrouping<string, MetafileFontEdit> edit in edits.GroupBy(edit => OfficeFontSubstitutionPlanner.CandidateKey(edit.Font)))
            {
                int characters = edit.Sum(item => IncompatibleGlyphFallback.VisibleCharacters(item.Text));
                usage.Add(edit.First().Font, characters, slides, "/" + part, characters == 0);
            }
        }
        return usage.Build();
    }

    /// <summary>
    /// Edits the matching font records in place and returns one edit per record, with the text
    /// drawn while that font was selected. A malformed metafile is left untouched.
    /// </summary>
    internal static IReadOnlyList<MetafileFontEdit> Edit(byte[] emf, IReadOnlyList<FontSubstitutionCandidate> candidates, Action<string> warn)
    {
        var edits = new List<MetafileFontEdit>();
        var fonts = new Dictionary<uint, int>();
        var pending = new List<(int Offset, FontSubstitutionCandidate Font)>();
        var drawn = new Dictionary<int, StringBuilder>();
        int? selected = null;
        for (int offset = 0; offset < emf.Length;)
        {
            if (emf.Length - offset < 8) { warn("the metafile is truncated; it was left unchanged."); return []; }
            uint type = U32(emf, offset), size = U32(emf, offset + 4);
            // The first record must be type 1, the header. Every size must be a multiple of 4 and
            // fit in the remaining bytes. Any violation returns no edits, and because nothing has
            // been written yet, the bytes stay unchanged.
            if (size < 8 || size % 4 != 0 || size > emf.Length - offset || (offset == 0 && type != 1)) { warn("the metafile has an invalid record; it was left unchanged."); return []; }
            if (type == CreateFont && size >= 12)
            {
                // A record too short to hold the whole face name cannot match. Otherwise the face,
                // whether the weight at byte 28 is 600 or more, and whether the italic byte at 32
                // is nonzero all go to Matches.
                FontSubstitutionCandidate? match = size < FaceOffset + FaceBytes ? null : candidates.FirstOrDefault(candidate =>
                    OfficeFontSubstitutionPlanner.Matches(candidate, Face(emf, offset), I32(emf, offset + 28) >= 600, emf[offset + 32] != 0));
                // Every logical font is tracked, so selecting another font ends the count of a
                // matched one; -1 marks a font that is not edited.
                fonts[U32(emf, offset + 8)] = match is null ? -1 : offset;
                // A face of 32 or more characters would leave no terminating null within the 64
                // bytes, so it is refused and the font counts as unedited.
                if (match is not null && match.ReplacementFace.Length >= FaceBytes / 2)
                {
                    warn($"the face {match.ReplacementFace} does not fit a logical font record; record at {offset} was left unchanged.");
                    fonts[U32(emf, offset + 8)] = -1;
                }
                else if (match is not null)
                {
                    pending.Add((offset, match));
                    drawn[offset] = new StringBuilder();
                }
            }
            else if (type == SelectObject && size >= 12)
            {
                uint handle = U32(emf, offset + 8);
                // Stock objects 10 to 17, but for the palette (15), are fonts.
                if (fonts.TryGetValue(handle, out int record)) selected = record < 0 ? null : record;
                else if (handle is >= 0x8000000A and <= 0x80000011 and not 0x8000000F) selected = null;
            }
            else if (type == DeleteObject && size >= 12) fonts.Remove(U32(emf, offset + 8));
            else if (type == TextOut && size >= 76 && selected is { } font)
            {
                // The nChars and offString fields of the text record sit at bytes 44 and 48, and
                // the string offset counts from the start of the record.
                int count = I32(emf, offset + 44), start = I32(emf, offset + 48);
                // The string must end inside the record, so start plus 2 × count may not exceed
                // size; the sum is computed in long so that a large count cannot overflow.
                if (count < 0 || start < 0 || start > size - 2L * count) { warn($"text record at {offset} is malformed; the metafile was left unchanged."); return []; }
                drawn[font].Append(Encoding.Unicode.GetString(emf, offset + start, 2 * count));
            }
            offset += (int)size;
            if (type == EndOfFile) break;
        }
        // Faces are written only after the loop, so any early return above leaves the metafile
        // bytes exactly as they were read.
        foreach ((int offset, FontSubstitutionCandidate font) in pending)
        {
            // The zeroed 64-byte buffer pads the new face with nulls, so no character of a longer
            // old face survives.
            byte[] face = new byte[FaceBytes];
            Encoding.Unicode.GetBytes(font.ReplacementFace).CopyTo(face, 0);
            face.CopyTo(emf, offset + FaceOffset);
            edits.Add(new MetafileFontEdit(font, drawn[offset].ToString(), offset));
        }
        return edits;
    }

    private static string Face(byte[] emf, int offset)
    {
        string face = Encoding.Unicode.GetString(emf, offset + FaceOffset, FaceBytes);
        int end = face.IndexOf('\0');
        return end < 0 ? face : face[..end];
    }

    private static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
    private static int I32(byte[] data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
}
