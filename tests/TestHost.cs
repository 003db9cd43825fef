using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A temporary host data folder and the plug-ins loaded over it, as the example loads them.</summary>
public sealed class TestHost : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("host-test").FullName;
    private PluginHost host;

    public PluginHost Host => host ??= new PluginHost(new HostOptions { DataDir = Dir });

    public DocumentInfo Document(string process, int? major, string title, int processId = 1, nint handle = 1) =>
        Host.GetDocument(new ApplicationInfo
        {
            ProcessName = process, ProductMajorPart = major, WindowTitle = title, ProcessId = processId, WindowHandle = handle,
        });

    public void Dispose()
    {
        host?.Dispose();
        Directory.Delete(Dir, true);
    }
}
