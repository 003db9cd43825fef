/*
 * Tests two document retrievers through TestHost.Document, called with a process name, a major
 * version, a window title and sometimes a window handle. BluebeamRevuTests writes binary
 * recent-file caches under the directory named by XDG_DATA_HOME and checks which record a title
 * resolves to. InventorTests registers a fake application object as the running instance, then
 * checks the active document and the answer given while it is busy.
 */
using System.Runtime.InteropServices;
using System.Text;
using Finkit.ManicTime.Common.Win32.COM;
using Inventor;
using Xunit;

namespace Tests;

public class BluebeamRevuTests : IDisposable
{
    private readonly TestHost test = new();

    /// <summary>
    /// Points XDG_DATA_HOME at the test directory, where WriteCache puts its files; Dispose clears
    /// it again.
    /// </summary>
    public BluebeamRevuTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", test.Dir);

    /// <summary>
    /// Writes "Revu {major}/RevoRecentFiles.cache" under the test directory. The layout is a zero
    /// uint, a zero long and the record count, then for each record a zero long, false, the
    /// directory and file name as length-prefixed UTF-8 strings, the ticks, the int 1 and two fixed
    /// strings.
    /// </summary>
    private void WriteCache(int major, params (string Directory, string FileName, long Ticks)[] records)
    {
        var path = Path.Combine(test.Dir, $"Revu {major}", "RevoRecentFiles.cache");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        writer.Write(0u);
        writer.Write(0L);
        writer.Write((uint)records.Length);
        foreach (var record in records)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(record.Directory);
            writer.Write(record.FileName);
            writer.Write(record.Ticks);
            writer.Write(1);
            writer.Write("category");
            writer.Write(" description ");
        }
    }

    [Fact]
    public void TitleFindsTheNewestRecordOfThatName()
    {
        // Two records share a file name, and ticks 200 beats 100, so the /new/ path is expected.
        WriteCache(21, ("/old/", "ProductX-ProjectiveGeometry.pdf", 100), ("/new/", "ProductX-ProjectiveGeometry.pdf", 200), ("/x/", "Other.pdf", 300));

        var document = test.Document("Revo", 21, "ProductX-ProjectiveGeometry.pdf - Revo");

        Assert.Equal("ProductX-ProjectiveGeometry.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/new/", "ProductX-ProjectiveGeometry.pdf"), document.DocumentName);
        Assert.Equal("PDF", document.DocumentType);
    }

    [Fact]
    public void NoDocumentWithoutCacheFileRevuProcessOrMajorVersion()
    {
        WriteCache(21, ("/a/", "Plan.pdf", 100));

        // Each of the first three calls breaks one condition: no cache for major 22, another
        // process name, no version. The last call meets all of them and finds the record.
        Assert.Null(test.Document("Revu", 22, "Plan.pdf - Revu"));
        Assert.Null(test.Document("Acrobat", 21, "Plan.pdf - Revu"));
        Assert.Null(test.Document("Revu", null, "Plan.pdf - Revu"));
        Assert.NotNull(test.Document("Revu", 21, "Plan.pdf - Revu"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        test.Dispose();
    }
}

public class InventorTests : IDisposable
{
    private readonly TestHost test = new();
    private readonly InventorApplication inventor = new() { ActiveDocument = new InventorDocument("/parts/Gear.ipt") };

    /// <summary>
    /// Registers the fake as the running object under "Inventor.Application" for each test; Dispose
    /// revokes it.
    /// </summary>
    public InventorTests() => MarshalEx.RegisterActiveObject("Inventor.Application", inventor);

    [Fact]
    public void RunningInventorGivesItsActiveDocument()
    {
        var document = test.Document("Inventor", 27, "Autodesk Inventor");

        Assert.Equal("Gear.ipt", document.DocumentGroupName);
        Assert.Equal("/parts/Gear.ipt", document.DocumentName);
    }

    [Fact]
    public void RetryLaterAnswersFromTheWindowsCache()
    {
        // The first call with handle 7 gives Gear.ipt for that window.
        test.Document("Inventor", 27, "Autodesk Inventor", handle: 7);
        inventor.ActiveDocument = new InventorDocument("/parts/Shaft.ipt");
        inventor.IsBusy = true;

        // While the fake reports busy, handle 7 still gets the earlier answer although the active
        // document changed. Handle 8, never asked before, gets none.
        Assert.Equal("/parts/Gear.ipt", test.Document("Inventor", 27, "Autodesk Inventor", handle: 7).DocumentName);
        Assert.Null(test.Document("Inventor", 27, "Autodesk Inventor", handle: 8));
    }

    [Fact]
    public void NoInventorRunningGivesNoDocument()
    {
        MarshalEx.RevokeActiveObject("Inventor.Application");

        Assert.Null(test.Document("Inventor", 27, "Autodesk Inventor"));
    }

    public void Dispose()
    {
        MarshalEx.RevokeActiveObject("Inventor.Application");
        test.Dispose();
    }
}
