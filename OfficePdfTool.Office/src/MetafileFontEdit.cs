/*
 * Declares a positional record, compared by value, for one metafile font edit.
 */
namespace OfficePdfTool.Office;

using OfficePdfTool.Core;

internal sealed record MetafileFontEdit(
    FontSubstitutionCandidate Font,
    string Text,
    int RecordOffset);
