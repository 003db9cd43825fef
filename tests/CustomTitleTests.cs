/*
 * Exercises the custom-title rules end to end through the test host. Rule files with tab-separated
 * columns are written into the test directory, and titles are resolved to document names. The
 * tests cover the template the plug-in writes on start, live pick-up of edited local rules, column
 * meanings, jump-list paths gated by a setting, and moving CustomTitle_Rules.xml into the local
 * rules file.
 */
using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Xunit;

namespace Tests;

public class CustomTitleTests : IDisposable
{
    private readonly TestHost test = new();
    private string LocalRules => Path.Combine(test.Dir, "Plugins", "CustomTitle", "Content", "CustomTitle Rules.txt");
    private string CommonRules => Path.Combine(test.Dir, "Plugins", "CustomTitle", "CustomTitle Rules.txt");
    private string OldRules => Path.Combine(test.Dir, "CustomTitle_Rules.xml");

    /// <summary>
    /// The variable is process-wide, so Dispose resets it to keep other tests from seeing this
    /// directory.
    /// </summary>
    public CustomTitleTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", test.Dir);

    private static void Write(string path, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, string.Join(Environment.NewLine, lines));
    }

    private string Name(string process, string title, nint handle) =>
        test.Document(process, 1, title, Environment.ProcessId, handle)?.DocumentName;

    // A jump-list file: an OLE compound file whose DestList stream (version 4) lists the entries.
    private void WriteJumpList(params (string Path, DateTime Modified)[] entries)
    {
        var path = Path.Combine(test.Dir, "Microsoft", "Windows", "Recent", "AutomaticDestinations", "1b4dd67f29cb1962.automaticDestinations-ms");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var root = RootStorage.Create(path);
        using var writer = new BinaryWriter(root.CreateStream("DestList"), Encoding.Unicode);
        // Header of 32 bytes: version 4, entry count, then 24 zero bytes.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            // Each entry is a 128-byte block with the UTC file time at offset 100, then a ushort
            // character count, the path as UTF-16, and a zero int. For "/docs/report.txt" that is
            // 128 + 2 + 32 + 4 = 166 bytes.
            var header = new byte[128];
            BitConverter.GetBytes(entry.Modified.ToFileTimeUtc()).CopyTo(header, 100);
            writer.Write(header);
            writer.Write((ushort)entry.Path.Length);
            writer.Write(entry.Path.ToCharArray());
            writer.Write(0);
        }
    }

    [Fact]
    public void StartWritesTemplateAndEditedRulesApplyToNewTitles()
    {
        Write(CommonRules, "app\t^(.*) - App$");
        Assert.Equal("one", Name("app", "one - App", 1));
        // The first lookup starts the host, which creates the local file from a template whose
        // first line is a comment.
        Assert.StartsWith("#", File.ReadAllText(LocalRules));

        Write(LocalRules, "app\t^(.*) - App$\t\tnew-$1");
        // Pick-up of the edited file is not immediate, so lookups are polled for up to ten
        // seconds. A tick-stamped title is used so that every probe is a title not seen before.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Name("app", $"probe{DateTime.UtcNow.Ticks} - App", 2)?.StartsWith("new-") != true && DateTime.UtcNow < deadline)
            Thread.Sleep(100);

        Assert.Equal("new-probe", Name("app", "probe - App", 3));
        // A title already named on handle 1 keeps its earlier name, while a new title on the same
        // handle gets the edited rule.
        Assert.Equal("one", Name("app", "one - App", 1));
        Assert.Equal("new-two", Name("app", "two - App", 1));
    }

    [Fact]
    public void RulesAreReadAsTheirColumnsSay()
    {
        // Local rules sit alongside common ones; for "both" the local rule wins.
        Write(CommonRules, "skip\t^(.*)$", "both\t^(.*)$\t\tcommon-$1");
        Write(LocalRules, "skip\t^Doc (\\w+)$\t\tX$1", "fallback\t^(\\w+) - .*$\t^\\w+ - (.*)$", "replace\t^(\\w+) - .*$\t^\\w+ - (.*)$\t\tfile-$1", "empty\t^Untitled(.*)$", "empty\t^(.*)$", "both\t^(.*)$\t\tlocal-$1");

        Assert.Equal("Xabc", Name("skip", "Doc abc", 1));
        Assert.Equal("Other", Name("skip", "Other", 2));
        var fallback = test.Document("fallback", 1, "Proj - file.txt", Environment.ProcessId, 3);
        Assert.Equal(("Proj", "file.txt"), (fallback.DocumentGroupName, fallback.DocumentName));
        Assert.Equal("file-file.txt", Name("replace", "Proj - file.txt", 7));
        // "Untitled" first meets a rule whose capture is empty, yet the expected name is the whole
        // title.
        Assert.Equal("Untitled", Name("empty", "Untitled", 4));
        Assert.Equal("local-x", Name("both", "x", 5));
        // A process with no rule yields no document.
        Assert.Null(Name("none", "x", 6));
    }

    [Fact]
    public void JumpListGivesTheRecordedPathWhileTheSettingIsOn()
    {
        Write(LocalRules, "app\t^(.*) - App$");
        // Two entries share the name report.txt; the newer one, under /docs, is expected.
        WriteJumpList(("/old/report.txt", DateTime.UtcNow.AddDays(-1)), ("/docs/report.txt", DateTime.UtcNow));
        var settings = test.Host.Services.GetRequiredService<GlobalAppSettings>();

        settings.Set("EnableJumpListRecentFilesParticipantApp", true);
        Assert.Equal("/docs/report.txt", Name("app", "report - App", 1));
        // A title with no matching jump-list entry keeps its captured text.
        Assert.Equal("other.txt", Name("app", "other.txt - App", 2));

        settings.Set("EnableJumpListRecentFilesParticipantApp", false);
        Assert.Equal("report.txt", Name("app", "report.txt - App", 3));
    }

    /// <summary>
    /// Each row gives the XML file and the local file before start, then the expected local and XML
    /// contents after it. For example, ("old", "template") leaves "old\tx" locally and removes the
    /// XML file; a local file with its own rules is left alone.
    /// </summary>
    [Theory]
    [InlineData(null, null, "template", null)]
    [InlineData(null, "new", "new", null)]
    [InlineData("template", null, "template", null)]
    [InlineData("old", null, "old", null)]
    [InlineData("old", "template", "old", null)]
    [InlineData("old", "new", "new", "old")]
    public void OldRulesFileMovesOnlyOverTemplateOrNothing(string old, string local, string expectedLocal, string expectedOld)
    {
        // A separate host in a fresh directory is started only to capture the template text it
        // writes, which is saved beside the XML path for comparison.
        using (var fresh = new TestHost())
        {
            _ = fresh.Host;
            Write(OldRules + ".template", File.ReadAllText(Path.Combine(fresh.Dir, "Plugins", "CustomTitle", "Content", "CustomTitle Rules.txt")));
        }

        // "template" stands for the captured template; any other kind becomes the one-rule text
        // kind + tab + "x".
        string Text(string kind) => kind == "template" ? File.ReadAllText(OldRules + ".template") : kind + "\tx";
        if (old != null) Write(OldRules, Text(old));
        if (local != null) Write(LocalRules, Text(local));

        // Touching Host starts the plug-in, which performs the move being tested.
        _ = test.Host;

        Assert.Equal(Text(expectedLocal), File.ReadAllText(LocalRules));
        Assert.Equal(expectedOld == null ? null : Text(expectedOld), File.Exists(OldRules) ? File.ReadAllText(OldRules) : null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        test.Dispose();
    }
}
