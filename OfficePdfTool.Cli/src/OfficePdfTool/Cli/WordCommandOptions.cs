/*
 * Parses the arguments of the word command into a conversion request, taking options in any order
 * after the input path and failing on any token it does not know.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Cli;

public static class WordCommandOptions
{
    public static bool TryParse(string[] args, out WordConversionRequest? request)
    {
        request = null;
        // Four arguments is the minimum for "word <input> -o <output>"; an input beginning with
        // '-' is taken as a misplaced option.
        if (args.Length < 4 || args[0] != "word" || args[1].StartsWith('-')) return false;
        string? output = null; bool overwrite = false, verbose = false, keepTemporary = false;
        for (int index = 2; index < args.Length; index++)
        {
            string value = args[index];
            // Each option is accepted once. A second -o, a repeated flag, or a -o with no
            // following value or with a value starting with '-' fails the whole parse, so "-o
            // b.pdf --verbose --verbose" is rejected.
            if (value is "-o" && output == null && index + 1 < args.Length && !args[index + 1].StartsWith('-')) output = args[++index];
            else if (value == "--overwrite" && !overwrite) overwrite = true;
            else if (value == "--verbose" && !verbose) verbose = true;
            else if (value == "--keep-temp" && !keepTemporary) keepTemporary = true;
            else return false;
        }
        if (output == null) return false;
        request = new(args[1], output, overwrite, verbose, keepTemporary);
        return true;
    }
}
