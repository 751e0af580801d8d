/*
 * Parses the "ppt" command's arguments into a PowerPoint conversion request. Input is the second
 * argument, and output and layout are both required, so the minimum is six arguments.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Cli;

public static class PowerPointCommandOptions
{
    public static bool TryParse(string[] args, out PowerPointConversionRequest? request)
    {
        request = null;
        // The input path must not look like an option, so a missing input cannot be confused with
        // a flag.
        if (args.Length < 6 || args[0] != "ppt" || args[1].StartsWith('-')) return false;
        string? output = null; bool overwrite = false, verbose = false, keepTemporary = false, replaceUnresolved = true; PowerPointLayout? layout = null;
        for (int index = 2; index < args.Length; index++)
        {
            string value = args[index];
            // Any option that is repeated, unknown or missing its value falls through to the final
            // else and rejects the whole command line. An -o value that starts with '-' also
            // rejects it.
            if (value is "-o" && output == null && index + 1 < args.Length && !args[index + 1].StartsWith('-')) output = args[++index];
            else if (value == "--layout" && layout == null && index + 1 < args.Length)
            {
                // An unrecognized layout name maps to null and makes the parse fail right away.
                layout = args[++index] switch { "slides" => PowerPointLayout.Slides, "2up" => PowerPointLayout.A4TwoUp, "4up" => PowerPointLayout.A4FourUp, _ => null };
                if (layout == null) return false;
            }
            else if (value == "--overwrite" && !overwrite) overwrite = true;
            else if (value == "--verbose" && !verbose) verbose = true;
            else if (value == "--keep-temp" && !keepTemporary) keepTemporary = true;
            else if (value == "--no-font-substitution" && replaceUnresolved) replaceUnresolved = false;
            else return false;
        }
        if (output == null || layout == null) return false;
        // Font substitution stays on unless --no-font-substitution was given.
        request = new(args[1], output, overwrite, verbose, layout.Value, keepTemporary) { ReplaceUnresolvedFonts = replaceUnresolved };
        return true;
    }
}
