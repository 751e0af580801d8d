/*
 * Bundles a font dictionary, its descriptor and the descriptor's identifier into one immutable
 * record value.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace OfficePdfTool.Pdf;

/// <summary>
/// Generated record equality compares DescriptorId ordinally, so case matters.
/// </summary>
internal sealed record PdfFontBinding(
    PdfDictionary Font,
    PdfDictionary Descriptor,
    string DescriptorId
);
