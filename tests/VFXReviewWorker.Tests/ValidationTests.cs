/*
 * Checks the validation stage and the --validate command on EXR sequences written by Exr. Each
 * test lays out files in a TempDir and breaks names, headers, timecodes or bytes. It then asserts
 * the status, expected or actual value, or message of named checks, or the command's exit code and
 * console text. Validate wraps a folder in a manifest and runs ValidationStage directly, while
 * Capture collects what ValidateCommand prints.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace VFXReviewWorker.Tests;

public class ValidationTests
{
    internal static (int Code, string Output) Capture(Func<int> run)
    {
        // Out and Error both go to one buffer and are restored in finally, even when run throws;
        // the assembly-wide switch-off of parallel tests keeps other tests from writing into it
        // meanwhile.
        var (out0, err0) = (Console.Out, Console.Error);
        var buffer = new StringWriter();
        Console.SetOut(buffer);
        Console.SetError(buffer);
        try { return (run(), buffer.ToString()); }
        finally { Console.SetOut(out0); Console.SetError(err0); }
    }

    private static ValidationOutcome Validate(string dir, int first, int last, ManifestSource? source = null,
        ExpectedOutput? expected = null, int width = 1920)
    {
        var manifest = new RenderManifest
        {
            ShotCode = "sh010", OutputDir = dir, OutputPattern = "sh010.[####].exr",
            FrameStart = first, FrameEnd = last, Fps = 24, Width = width, Height = 1080,
            Source = source, Expected = expected,
        };
        var options = new WorkerOptions { ServerUrl = "n/a", ApiKey = "n/a" };
        // ValidationSampleEvery is 1, and the header test relies on its one wide frame, 1003,
        // being reported.
        return new ValidationStage(options, NullLogger<ValidationStage>.Instance)
            .Run(manifest, dir, new ServerConfig { ValidationSampleEvery = 1 });
    }

    /// <summary>
    /// Single throws if a check name is absent or repeated, so each lookup also asserts that the
    /// check appears once.
    /// </summary>
    private static ValidationCheck Check(ValidationOutcome o, string name) => o.Checks.Single(c => c.CheckName == name);

    [Fact]
    public void Validate_command_passes_a_sequence_and_fails_a_gap_or_an_offset_plate()
    {
        using var tmp = new TempDir();
        var seq = tmp.Sub("seq");
        // Ten frames carry 01:00:00:00 through 01:00:00:09, and the command infers the range
        // 1001-1010 from the file names alone.
        Exr.Sequence(seq, "sh010_cmp_v003", 1001, 1010);

        var (code, output) = Capture(() => ValidateCommand.Run(["--validate", seq]));
        Assert.Equal(0, code);
        Assert.Contains("inferred range 1001-1010", output);
        Assert.Matches(@"checksum \(xxh64\): [0-9a-f]{16}", output);
        Assert.Contains("PASSED", output);

        var plate = Path.Combine(tmp.Sub("plate"), "plate.1001.exr");
        // The plate carries 01:00:00:08 while the sequence starts at 01:00:00:00, eight frames
        // apart, so passing it as --plate fails the plate match with exit code 1.
        Exr.Write(plate, 86400 + 8);
        (code, output) = Capture(() => ValidateCommand.Run(["--validate", seq, "--plate", plate]));
        Assert.Equal(1, code);
        Assert.Matches(@"FAIL \] timecode_plate_match", output);

        // Removing 1005 leaves a gap inside the inferred range, which is reported as missing and
        // makes the exit code 1.
        File.Delete(Path.Combine(seq, "sh010_cmp_v003.1005.exr"));
        (code, output) = Capture(() => ValidateCommand.Run(["--validate", seq]));
        Assert.Equal(1, code);
        Assert.Matches(@"FAIL \] missing_frames +Missing frames: 1005", output);
    }

    [Fact]
    public void Validate_command_refuses_an_empty_or_missing_folder()
    {
        using var tmp = new TempDir();
        // Exit code 2, unlike the 1 for failed checks, covers an empty folder, a missing folder
        // and --validate with no folder.
        Assert.Equal(2, Capture(() => ValidateCommand.Run(["--validate", tmp.Path])).Code);
        Assert.Equal(2, Capture(() => ValidateCommand.Run(["--validate", Path.Combine(tmp.Path, "nope")])).Code);
        Assert.Equal(2, Capture(() => ValidateCommand.Run(["--validate"])).Code);
    }

    [Fact]
    public void Sequence_pattern_parses_prefix_extension_and_frame_numbers()
    {
        var p = SequencePattern.FromOutputPattern("sh010_cmp_v003.[#####].exr");
        Assert.Equal("sh010_cmp_v003.", p.Prefix);
        Assert.Equal(".exr", p.Extension);
        Assert.Equal(1001, p.FrameNumberOf("sh010_cmp_v003.1001.exr"));
        // Seven digits still parse as 1001 although the pattern has five # marks; a letter among
        // the digits or an empty number gives null.
        Assert.Equal(1001, p.FrameNumberOf("sh010_cmp_v003.0001001.exr"));
        Assert.Null(p.FrameNumberOf("sh010_cmp_v003.10a1.exr"));
        Assert.Null(p.FrameNumberOf("sh010_cmp_v003..exr"));

        // FrameFromName needs the digits set off by a dot or underscore; digits run into the name,
        // or no digits, give null.
        Assert.Equal(1001, SequencePattern.FrameFromName("plate_1001.exr"));
        Assert.Equal(12, SequencePattern.FrameFromName("a.b.0012.exr"));
        Assert.Null(SequencePattern.FrameFromName("plate1001.exr"));
        Assert.Null(SequencePattern.FrameFromName("plate.exr"));
    }

    [Fact]
    public void Frame_checks_report_missing_duplicate_first_last_and_stray_names()
    {
        using var tmp = new TempDir();
        Exr.Sequence(tmp.Path, "sh010", 1002, 1006);
        File.Delete(Path.Combine(tmp.Path, "sh010.1004.exr"));
        // The files are 1002, 1003, 1005 and 1006, plus 01003 as a second name for 1003 and a name
        // with no number: six files against the seven frames of 1001-1007.
        Exr.Write(Path.Combine(tmp.Path, "sh010.01003.exr"), 86401);
        Exr.Write(Path.Combine(tmp.Path, "sh010.final.exr"), 0);

        var o = Validate(tmp.Path, 1001, 1007);
        Assert.Equal("FAIL", Check(o, "file_count").Status);
        Assert.Equal("FAIL", Check(o, "filename_consistency").Status);
        // 1001 and 1007 were never written and 1004 was deleted.
        Assert.Contains("1001, 1004, 1007", Check(o, "missing_frames").Message);
        Assert.Contains("1003", Check(o, "duplicate_frames").Message);
        Assert.Equal(("FAIL", "1002"), (Check(o, "first_frame").Status, Check(o, "first_frame").Actual));
        Assert.Equal(("FAIL", "1006"), (Check(o, "last_frame").Status, Check(o, "last_frame").Actual));
    }

    [Fact]
    public void Header_checks_catch_wrong_size_corrupt_files_and_spec_mismatches()
    {
        using var tmp = new TempDir();
        Exr.Sequence(tmp.Path, "sh010", 1001, 1004);
        Exr.Write(Path.Combine(tmp.Path, "sh010.1003.exr"), 86402, width: 2048);
        File.WriteAllText(Path.Combine(tmp.Path, "sh010.1004.exr"), "not an exr at all");

        // These expected values disagree with what Exr.Write writes; bit depth and alpha fail,
        // while the compression mismatch is only a warning.
        var o = Validate(tmp.Path, 1001, 1004,
            expected: new ExpectedOutput { BitDepth = "float", Alpha = false, ExrCompression = "PIZ" });
        Assert.Equal(("FAIL", "2048x1080"), (Check(o, "resolution").Status, Check(o, "resolution").Actual));
        // The text file has no EXR header, so it is named as corrupt.
        Assert.Contains("sh010.1004.exr", Check(o, "corrupt").Message);
        Assert.Equal("FAIL", Check(o, "bit_depth").Status);
        Assert.Equal("FAIL", Check(o, "alpha_channel").Status);
        Assert.Equal("WARN", Check(o, "exr_type").Status);
    }

    [Fact]
    public void Timecode_checks_consistency_and_explain_a_plate_off_by_the_handle()
    {
        using var tmp = new TempDir();
        var seq = tmp.Sub("seq");
        Exr.Sequence(seq, "sh010", 1001, 1005);
        var plate = Path.Combine(tmp.Sub("plate"), "plate.1001.exr");
        Exr.Write(plate, 86400 + 8);
        // The plate at 01:00:00:08 with 8 handle frames sits against a render starting at
        // 01:00:00:00, so the offset equals the handle exactly.
        var source = new ManifestSource { TimingPlate = new PlateRef { Path = plate }, HandleFrames = 8 };

        var match = Check(Validate(seq, 1001, 1005, source), "timecode_plate_match");
        Assert.Equal("FAIL", match.Status);
        Assert.Equal("01:00:00:08", match.Expected);
        Assert.Contains("exactly the 8-frame handle", match.Message);

        // The API value includes the handles: 01:00:00:08 less 8 frames matches, but only as a warning.
        var api = Check(Validate(seq, 1001, 1005, expected: new ExpectedOutput { TimecodeStart = "01:00:00:08" },
            source: new ManifestSource { HandleFrames = 8 }), "timecode_plate_match");
        Assert.Equal(("WARN", "01:00:00:00"), (api.Status, api.Expected));

        // With the first file unreadable, the next frame's timecode still places the render start.
        File.WriteAllText(Path.Combine(seq, "sh010.1001.exr"), "");
        var late = Validate(seq, 1001, 1005, source);
        Assert.Equal(("PASS", "01:00:00:00"), (Check(late, "timecode_consistency").Status, Check(late, "timecode_plate_match").Actual));

        // Frame 1004 now carries 01:00:00:00 instead of 01:00:00:03, breaking the
        // one-frame-per-file run.
        Exr.Write(Path.Combine(seq, "sh010.1004.exr"), 86400);
        Assert.Equal("FAIL", Check(Validate(seq, 1001, 1005), "timecode_consistency").Status);
    }

    [Fact]
    public void Sequence_checksum_follows_frame_content_and_order()
    {
        using var tmp = new TempDir();
        var a = tmp.Sub("a");
        Exr.Sequence(a, "sh010", 1001, 1003);
        var b = tmp.Sub("b");
        foreach (var f in Directory.GetFiles(a)) File.Copy(f, Path.Combine(b, Path.GetFileName(f)));
        var same = Validate(b, 1001, 1003).Checksum;
        // Identical copies in another folder give the same digest, so the folder path does not
        // enter it.
        Assert.Equal(Validate(a, 1001, 1003).Checksum, same);

        // Swapping two frames' bytes keeps the set of file hashes but changes the sequence digest.
        var (f1, f2) = (Path.Combine(b, "sh010.1001.exr"), Path.Combine(b, "sh010.1002.exr"));
        // 1001 and 1002 differ only in their trailing frame count, so the swap changes which bytes
        // sit at which frame.
        var bytes1 = File.ReadAllBytes(f1);
        File.Copy(f2, f1, true);
        File.WriteAllBytes(f2, bytes1);
        Assert.NotEqual(same, Validate(b, 1001, 1003).Checksum);
    }
}
