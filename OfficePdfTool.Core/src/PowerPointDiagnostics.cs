/*
 * Holds optional version, build and process id details, each of which may be null.
 */
namespace OfficePdfTool.Core;

public sealed record PowerPointDiagnostics(string? Version = null, string? Build = null, int? ProcessId = null);
