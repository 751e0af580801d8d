/*
 * Checks a PowerPoint conversion request before any work and returns a copy with both paths made
 * absolute, throwing ArgumentException at the first rule that fails.
 */
using System;
using System.IO;

namespace OfficePdfTool.Core;

public static class PowerPointRequestValidator
{
    public static PowerPointConversionRequest Validate(PowerPointConversionRequest request)
    {
        // The layout must be a named enum member, so an integer cast to the enum outside its
        // members is rejected.
        if (!Enum.IsDefined(request.Layout)) throw new ArgumentException("Unsupported PowerPoint layout.");
        if (string.IsNullOrWhiteSpace(request.InputPath) || string.IsNullOrWhiteSpace(request.OutputPath))
            throw new ArgumentException("Input PPTX and output PDF paths are required.");
        // Resolving to full paths first lets relative and absolute spellings of the same file
        // compare equal in the checks below.
        var input = Path.GetFullPath(request.InputPath);
        var output = Path.GetFullPath(request.OutputPath);
        if (!string.Equals(Path.GetExtension(input), ".pptx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Input must have the .pptx extension.");
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Output must have the .pdf extension.");
        if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Input and output must be different files.");
        if (!File.Exists(input)) throw new ArgumentException("Input PPTX does not exist: " + input);
        if (!Directory.Exists(Path.GetDirectoryName(output))) throw new ArgumentException("The output directory does not exist. Create it before converting.");
        if (Directory.Exists(output)) throw new ArgumentException("The output path names a directory.");
        // Reserved golden names are refused in any folder, matched on the file name alone and
        // ignoring case.
        if (Path.GetFileName(output).Equals("A4_twopages.pdf", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(output).Equals("A4_fourpages.pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Golden reference PDF names are reserved and cannot be conversion outputs.");
        // An existing output is refused unless Overwrite is set; nothing is deleted here.
        if (File.Exists(output) && !request.Overwrite) throw new ArgumentException($"Output already exists: {output}. Use --overwrite to replace it.");
        // The with expression returns a new record, leaving the caller's request unchanged and
        // carrying its other fields over.
        return request with { InputPath = input, OutputPath = output };
    }
}
