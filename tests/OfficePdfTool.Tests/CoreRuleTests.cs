/*
 * Exercises the rule objects of the core library directly: the Word and PowerPoint request
 * validators, the strict font preflight policy, exact installed-font matching, embedding
 * permission from OS/2 fields and glyph fallback choice. The validators get real paths in a
 * per-test directory, because they check existence and extensions on disk. The policy and the
 * matchers get hand-built records from small factory helpers. A refusal is recognised by a
 * fragment of its ArgumentException message, so rewording a message can break these tests.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Tests;

public class CoreRuleTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty
    /// directory.
    /// </summary>
    private readonly string directory = TestPdf.NewDirectory();

    /// <summary>
    /// Creates a file with placeholder content and returns its full path, because the validators
    /// need the input to exist.
    /// </summary>
    private string File(string name, string text = "x")
    {
        string path = Path.Combine(directory, name);
        // Fully qualified because the helper's own name, File, hides the System.IO.File type
        // inside this class.
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Word_request_validator_normalizes_paths_and_refuses_bad_requests()
    {
        string input = File("report.docx");
        string output = Path.Combine(directory, "report.pdf");
        // The input is passed relative to the working directory, and the validator is expected to
        // return it as the absolute path.
        WordConversionRequest valid = WordRequestValidator.Validate(new WordConversionRequest(Path.GetRelativePath(Environment.CurrentDirectory, input), output));
        Assert.Equal(input, valid.InputPath);

        // Local helper that returns the message of the ArgumentException the validator must throw.
        string Refused(WordConversionRequest request) => Assert.Throws<ArgumentException>(() => WordRequestValidator.Validate(request)).Message;
        Assert.Contains(".docx", Refused(new(File("report.pptx"), output)));
        Assert.Contains(".pdf", Refused(new(input, Path.Combine(directory, "report.txt"))));
        Assert.Contains("does not exist", Refused(new(Path.Combine(directory, "missing.docx"), output)));
        Assert.Contains("output directory", Refused(new(input, Path.Combine(directory, "no", "report.pdf"))));
        // A reserved output name is refused even though its directory exists and it ends in .pdf.
        Assert.Contains("reserved", Refused(new(input, Path.Combine(directory, "a4_TWOPAGES.pdf"))));
        // File creates old.pdf, so the output already exists and the request does not set
        // Overwrite.
        Assert.Contains("--overwrite", Refused(new(input, File("old.pdf"))));
        Assert.Equal(Path.Combine(directory, "old.pdf"), WordRequestValidator.Validate(new(input, Path.Combine(directory, "old.pdf"), Overwrite: true)).OutputPath);
    }

    [Fact]
    public void PowerPoint_request_validator_refuses_unknown_layouts_and_bad_paths()
    {
        string input = File("talk.pptx");
        string output = Path.Combine(directory, "talk.pdf");
        Assert.Equal(PowerPointLayout.A4FourUp, PowerPointRequestValidator.Validate(new(input, output, Layout: PowerPointLayout.A4FourUp)).Layout);

        string Refused(PowerPointConversionRequest request) => Assert.Throws<ArgumentException>(() => PowerPointRequestValidator.Validate(request)).Message;
        // 7 is cast to the enum to give a value outside its defined members.
        Assert.Contains("layout", Refused(new(input, output, Layout: (PowerPointLayout)7)));
        Assert.Contains(".pptx", Refused(new(File("talk.docx"), output)));
        // The output path ends in .pdf but is an existing directory, and it is refused.
        Assert.Contains("directory", Refused(new(input, Directory.CreateDirectory(Path.Combine(directory, "dir.pdf")).FullName)));
        Assert.Contains("--overwrite", Refused(new(input, File("old.pdf"))));
    }

    /// <summary>
    /// Builds an inspection record for a TrueType font (Type3 when type3 is set) used on page 1,
    /// with an object id made from the name and with the given per-font errors.
    /// </summary>
    private static FontInspectionResult Font(string name, bool embedded = true, bool type3 = false, params string[] errors) =>
        new($"{name} 0 R", name, type3 ? "Type3" : "TrueType", "", embedded, FontSubsetStatus.No, type3, [], [1], [], errors);

    [Fact]
    public void Strict_policy_fails_unembedded_and_Type3_fonts_and_blocks_on_scan_errors()
    {
        var policy = new StrictFontPreflightPolicy();
        // Scan-level errors go in the last argument, apart from the errors of each font.
        FontResourceScanResult Scan(int pages, string[] errors, params FontInspectionResult[] fonts) => new("a.pdf", pages, fonts, ["shared"], errors);

        Assert.Equal(PreflightStatus.Pass, policy.Evaluate(Scan(1, [], Font("A"))).Status);
        PreflightReport fail = policy.Evaluate(Scan(1, [], Font("A", embedded: false), Font("B", type3: true)));
        Assert.Equal(PreflightStatus.Fail, fail.Status);
        Assert.Equal(2, fail.Errors.Count);
        Assert.Contains("Type 3", Assert.Single(fail.Fonts[1].Errors));
        // A scan error, a per-font error or a scan of zero pages gives ProcessingError rather than
        // Fail, even though font A would pass on its own.
        Assert.Equal(PreflightStatus.ProcessingError, policy.Evaluate(Scan(1, ["bad tree"], Font("A"))).Status);
        Assert.Equal(PreflightStatus.ProcessingError, policy.Evaluate(Scan(1, [], Font("A", errors: "bad stream"))).Status);
        Assert.Equal(PreflightStatus.ProcessingError, policy.Evaluate(Scan(0, [])).Status);
    }

    /// <summary>
    /// Builds an installed font with fixed family and version. Fonts with equal hash values count
    /// as one program in the matcher tests below.
    /// </summary>
    private static InstalledFontIdentity Installed(string path, string postScript, string fullName, string hash = "H") =>
        new(path, "Family", fullName, postScript, "Version 1", 4, 0, hash, "TrueType", 0);

    [Fact]
    public void Exact_matchers_need_one_program_under_the_exact_name()
    {
        InstalledFontIdentity arial = Installed("/f/arial.ttf", "ArialMT", "Arial");
        InstalledFontIdentity copy = Installed("/f/Copy.ttf", "ArialMT", "Arial");
        InstalledFontIdentity other = Installed("/f/other.ttf", "ArialMT", "Arial", "H2");

        // copy and arial share hash H, so they count as one program, and arial.ttf is expected
        // even though copy is listed first.
        FontResolution byPostScript = ExactFontNameMatcher.Resolve("ArialMT", [copy, arial]);
        Assert.True(byPostScript.Success);
        Assert.Equal("/f/arial.ttf", byPostScript.Font!.Path);
        FontResolution byFullName = ExactFontNameMatcher.Resolve("Arial", [arial]);
        Assert.Equal((true, FontIdentityNameKind.FullName), (byFullName.Success, byFullName.NameKind));
        // Name matching is case-sensitive, so the lower-case arialmt finds nothing.
        Assert.Equal(FontResolutionIssue.ExactFontNotFound, ExactFontNameMatcher.Resolve("arialmt", [arial]).Issue);
        // The same PostScript name with a different hash, H2, means two programs, so the match is
        // ambiguous.
        Assert.Equal(FontResolutionIssue.Ambiguous, ExactPostScriptFontMatcher.Resolve("ArialMT", [arial, other]).Issue);
        // One font's full name and the other font's PostScript name are both Arial, so a match
        // across name kinds is ambiguous too.
        Assert.Equal(FontResolutionIssue.Ambiguous, ExactFontNameMatcher.Resolve("Arial", [arial, Installed("/f/b.ttf", "Arial", "Arial Bold", "H3")]).Issue);
        // The name (unavailable) never resolves, even when an installed font carries it as its
        // full name.
        Assert.False(ExactFontNameMatcher.Resolve("(unavailable)", [Installed("/f/c.ttf", "C", "(unavailable)")]).Success);
    }

    /// <summary>
    /// Under OS/2 version 4, fsType 0x0000, 0x0008 and 0x0108 are allowed and every other tested
    /// value is refused. Version 6 is refused even with fsType zero.
    /// </summary>
    [Theory]
    [InlineData(4, 0x0000, true)]
    [InlineData(4, 0x0008, true)]
    [InlineData(4, 0x0108, true)]
    [InlineData(4, 0x0002, false)]
    [InlineData(4, 0x0004, false)]
    [InlineData(4, 0x000C, false)]
    [InlineData(4, 0x0200, false)]
    [InlineData(4, 0x0001, false)]
    [InlineData(6, 0x0000, false)]
    public void Embedding_permission_follows_fsType_and_OS2_version(ushort version, ushort fsType, bool allowed) =>
        Assert.Equal(allowed, FontEmbeddingPermissions.Evaluate(version, fsType).Allowed);

    [Fact]
    public void Glyph_fallback_picks_Cambria_Math_for_math_and_Cambria_for_punctuation_and_Latin()
    {
        // Characters are passed both as char and as int code points. The math operators map to
        // Cambria Math, and punctuation (0x2014) and an accented Latin letter map to Cambria.
        Assert.Equal("Cambria Math", IncompatibleGlyphFallback.FontFamily('+'));
        Assert.Equal("Cambria Math", IncompatibleGlyphFallback.FontFamily(0x2211));
        Assert.Equal("Cambria", IncompatibleGlyphFallback.FontFamily(0x2014));
        Assert.Equal("Cambria", IncompatibleGlyphFallback.FontFamily('é'));
        // 0x20AC and the lone surrogate 0xD800 get null, meaning no fallback family.
        Assert.Null(IncompatibleGlyphFallback.FontFamily(0x20AC));
        Assert.Null(IncompatibleGlyphFallback.FontFamily(0xD800));
        // Spaces, the tab and the newline are not counted, which leaves a, b and c.
        Assert.Equal(3, IncompatibleGlyphFallback.VisibleCharacters(" a\tb\nc "));
    }
}
