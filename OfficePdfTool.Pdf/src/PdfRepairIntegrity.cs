/*
 * Computes a SHA-256 fingerprint, as uppercase hex, of everything reachable from a document's
 * catalog, so equal strings mean equal serialized content. Write recursively turns each item into
 * canonical text: dictionary keys in ordinal order, numbers in round-trip invariant format, and
 * stream content hashed after decoding. Back-links, encoding entries, catalog metadata and the
 * font file of descriptors listed in repairedDescriptorIds are left out. Pages get their inherited
 * geometry and resources written in as if they were direct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace OfficePdfTool.Pdf;

internal static class PdfRepairIntegrity
{
    public static string Capture(PdfDocument document, ISet<string> repairedDescriptorIds)
    {
        var output = new StringBuilder();
        // Both sets hold only the objects on the current recursion path, not every object visited.
        var activeDictionaries = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var activeArrays = new HashSet<PdfArray>(ReferenceEqualityComparer.Instance);
        Write(document.Internals.Catalog, 0, output, document, repairedDescriptorIds, activeDictionaries, activeArrays);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(output.ToString())));
    }

    private static PdfItem? Inherited(PdfDictionary page, string key)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (PdfDictionary? current = page; current != null; current = PdfFontRepairService.Resolve(current.Elements["/Parent"]) as PdfDictionary)
        {
            if (!seen.Add(current)) throw new InvalidDataException("Cycle while checking inherited page geometry/resources.");
            // Returns the first entry found, unresolved. Write resolves it when serializing.
            if (current.Elements[key] is { } value) return value;
        }
        return null;
    }

    private static void Write(PdfItem? item, int depth, StringBuilder output, PdfDocument document, ISet<string> repairedDescriptorIds, HashSet<PdfDictionary> activeDictionaries, HashSet<PdfArray> activeArrays)
    {
        // The catalog is depth 0, so an item at depth 257 aborts the capture.
        if (depth > 256) throw new NotSupportedException("PDF resource nesting exceeds the experimental repair verification limit of 256.");
        item = PdfFontRepairService.Resolve(item);
        // A dictionary already on the current path is written as a cycle marker. One reached again
        // through a separate branch is serialized in full each time.
        if (item is PdfDictionary active && !activeDictionaries.Add(active)) { output.Append("cycle;"); return; }
        switch (item)
        {
            case PdfDictionary dictionary:
                output.Append('{');
                var entries = dictionary.Elements.ToDictionary(entry => entry.Key, entry => entry.Value);
                // Filling in inherited /MediaBox, /CropBox, /Rotate and /Resources keeps the
                // fingerprint the same whether a value sits on the page or on an ancestor.
                if (dictionary.Elements.GetName("/Type") == "/Page")
                    foreach (var key in new[] { "/MediaBox", "/CropBox", "/Rotate", "/Resources" })
                        if (!entries.ContainsKey(key) && Inherited(dictionary, key) is { } inherited) entries.Add(key, inherited);
                // Skipped keys are the catalog's /Metadata, the /Parent and /P back-links,
                // /FontFile2 on descriptors whose id is in repairedDescriptorIds, and /Length,
                // /Filter and /DecodeParms on stream dictionaries.
                foreach (var key in entries.Keys.Order(StringComparer.Ordinal))
                    if (key != "/Metadata" || !ReferenceEquals(dictionary, document.Internals.Catalog))
                    if (key is not ("/Parent" or "/P") && (key != "/FontFile2" || !repairedDescriptorIds.Contains(PdfFontRepairService.ObjectId(dictionary))) && (dictionary.Stream is null || key is not ("/Length" or "/Filter" or "/DecodeParms")))
                    { output.Append(key).Append(':'); Write(entries[key], depth + 1, output, document, repairedDescriptorIds, activeDictionaries, activeArrays); }
                var stream = dictionary.Stream;
                // Hashing the decoded bytes means re-encoding a stream with another filter leaves
                // the fingerprint unchanged.
                if (stream is not null) output.Append("stream:").Append(Convert.ToHexString(SHA256.HashData(stream.UnfilteredValue)));
                output.Append('}');
                // Removing it after writing stops later siblings that share this dictionary from
                // being mistaken for a cycle.
                activeDictionaries.Remove(dictionary);
                break;
            case PdfArray array:
                // Unlike a dictionary, an array already on the current path aborts the whole
                // capture.
                if (!activeArrays.Add(array)) throw new InvalidDataException("Cyclic arrays are unsupported by repair preservation checks.");
                output.Append('[');
                foreach (var value in array.Elements) Write(value, depth + 1, output, document, repairedDescriptorIds, activeDictionaries, activeArrays);
                output.Append(']');
                activeArrays.Remove(array); break;
            case PdfInteger integer: AppendNumber(integer.Value); break;
            case PdfIntegerObject integer: AppendNumber(integer.Value); break;
            case PdfReal real: AppendNumber(real.Value); break;
            case PdfRealObject real: AppendNumber(real.Value); break;
            case PdfRectangle box:
                output.Append('['); AppendNumber(box.X1); AppendNumber(box.Y1); AppendNumber(box.X2); AppendNumber(box.Y2); output.Append(']'); break;
            // Remaining leaf items are written with their ToString text. A null item becomes
            // "null;".
            default: output.Append(item?.ToString() ?? "null").Append(';'); break;
        }
        // R formatting writes a form that parses back to the same double. The semicolon separates
        // consecutive numbers, so 1 followed by 23 cannot read as 123.
        void AppendNumber(double value) => output.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append(';');
    }
}
