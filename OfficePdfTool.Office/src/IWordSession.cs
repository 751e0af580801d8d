/*
 * Defines the operations of a disposable Word session, with defaults for optional features that
 * implementations may override.
 */
using OfficePdfTool.Core;
namespace OfficePdfTool.Office;
internal interface IWordSession : IDisposable
{ WordDiagnostics Start(); void Open(string input); void Export(string output); void CloseDocument(); void Quit();
  IReadOnlyList<string> Warnings => Array.Empty<string>();
  /// <summary>
  /// Throws NotSupportedException unless overridden.
  /// </summary>
  IReadOnlyList<FontSubstitutionUsage> OpenAndSubstitute(string input, IReadOnlyList<FontSubstitutionCandidate> fonts) => throw new NotSupportedException("This Word session does not support temporary font substitution.");
  /// <summary>
  /// Returns null unless overridden.
  /// </summary>
  int? ReadPageCount() => null; }
