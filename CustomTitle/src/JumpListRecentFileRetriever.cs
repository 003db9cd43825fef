using System.Diagnostics;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds a document's full path among the recent files that Windows records in the applications'
/// jump lists (the *.automaticDestinations-ms files).
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly string m_jumpListDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> m_jumpLists = new();
    private readonly object m_locker = new object();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Looks among the jump lists written since the process started, which are the ones its
    /// application may have written, for the newest recent file named as the document (with or
    /// without extension). Found tells whether there was such a jump list to look in; the path is
    /// null when none of them names the document (yet).
    /// </summary>
    public (string FilePath, bool Found) GetRecentFilePathDocument(string documentGroupName, int processId)
    {
        try
        {
            var processStart = Process.GetProcessById(processId).StartTime.ToUniversalTime();
            var jumpListFiles = new DirectoryInfo(m_jumpListDir).GetFiles("*.automaticDestinations-ms")
                .Where(file => file.LastWriteTimeUtc >= processStart)
                .ToArray();
            if (jumpListFiles.Length == 0)
                return (null, false);

            var entry = jumpListFiles.SelectMany(file => Load(file).DestListEntries)
                .Where(e => documentGroupName.Equals(Path.GetFileName(e.Path), StringComparison.OrdinalIgnoreCase)
                            || documentGroupName.Equals(Path.GetFileNameWithoutExtension(e.Path), StringComparison.OrdinalIgnoreCase))
                .MaxBy(e => e.LastModified);
            return (entry?.Path, true);
        }
        catch (Exception ex)
        {
            // No such process, no jump-list folder, or an unreadable file.
            ApplicationLog.WriteError(ex);
            return (null, false);
        }
    }

    /// <summary>Reads a jump-list file again only when it was written since it was last read.</summary>
    private AutomaticDestination Load(FileInfo file)
    {
        lock (m_locker)
        {
            if (!m_jumpLists.TryGetValue(file.FullName, out var cached) || cached.Timestamp != file.LastWriteTimeUtc)
                m_jumpLists[file.FullName] = cached = new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file.FullName), file.LastWriteTimeUtc);
            return cached.AutomaticDestination;
        }
    }
}
