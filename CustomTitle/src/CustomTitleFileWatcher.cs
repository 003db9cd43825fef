/*
 * Raises Changed when one file at a fixed path is created, changed, deleted or renamed, or when
 * its containing directory is renamed to or from that location while holding the file. Both
 * watchers are rooted one level above the file's directory and include subdirectories, so the
 * watched root still exists when that directory itself is renamed. Start tears down any earlier
 * watchers through Stop, and a shared lock serializes setup, teardown and file-event handling.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

/// <summary>
/// Run file watcher on the custom title file.
/// </summary>
public class CustomTitleFileWatcher
{
    private readonly object locker = new object();
    private FileSystemWatcher? fileSystemWatcher;
    private FileSystemWatcher? directorySystemWatcher;
    /// <summary>
    /// For a path of C:\a\b\title.txt, filter is title.txt, directoryPath is C:\a\b and directory
    /// (the watched root) is C:\a.
    /// </summary>
    private readonly string path, filter, directoryPath, directory;

    public event EventHandler Changed;

    /// <summary>
    /// Initializes a new instance of the <see cref="CustomTitleFileWatcher"/> class.
    /// </summary>
    /// <param name="path">The path.</param>
    public CustomTitleFileWatcher(string path)
    {
        // A no-op subscriber keeps Changed non-null, so InvokeChanged can raise it without a null
        // check.
        Changed = (sender, e) => { };
        this.path = path;
        this.filter = Path.GetFileName(path);
        this.directoryPath = Path.GetDirectoryName(path);
        this.directory = Path.GetDirectoryName(directoryPath);
    }

    /// <summary>
    /// Starts CustomTitleFileWatcher.
    /// </summary>
    public void Start()
    {
        lock (locker)
        {
            try
            {
                // Calling Stop first makes Start usable as a restart without leaking the previous
                // watchers.
                Stop();

                fileSystemWatcher = new FileSystemWatcher(this.directory, this.filter);
                fileSystemWatcher.EnableRaisingEvents = true;
                fileSystemWatcher.Changed += FileSystemWatcher_OnEvent;
                fileSystemWatcher.Created += FileSystemWatcher_OnEvent;
                fileSystemWatcher.Deleted += FileSystemWatcher_OnEvent;
                fileSystemWatcher.Renamed += FileSystemWatcher_OnEvent;
                // Needed because the root is the grandparent directory, so the file itself always
                // sits in a subdirectory of it.
                fileSystemWatcher.IncludeSubdirectories = true;

                directorySystemWatcher = new FileSystemWatcher(this.directory);
                directorySystemWatcher.EnableRaisingEvents = true;
                directorySystemWatcher.Renamed += Directory_OnRenamed;
                directorySystemWatcher.IncludeSubdirectories = true;
            }
            catch (Exception e)
            {
                // Failures are only logged, so the caller is not told and either watcher may be
                // left unset.
                ApplicationLog.WriteError(e);
            }
        }
    }

    public void Stop()
    {
        lock (locker)
        {
            if (fileSystemWatcher != null)
            {
                fileSystemWatcher.EnableRaisingEvents = false;
                fileSystemWatcher.Deleted -= FileSystemWatcher_OnEvent;
                fileSystemWatcher.Created -= FileSystemWatcher_OnEvent;
                fileSystemWatcher.Renamed -= FileSystemWatcher_OnEvent;
                fileSystemWatcher.Changed -= FileSystemWatcher_OnEvent;
                fileSystemWatcher.Dispose();
                fileSystemWatcher = null;
            }
            if (directorySystemWatcher != null)
            {
                directorySystemWatcher.EnableRaisingEvents = false;
                directorySystemWatcher.Renamed -= Directory_OnRenamed;
                directorySystemWatcher.Dispose();
                directorySystemWatcher = null;
            }
        }
    }

    private void FileSystemWatcher_OnEvent(object sender, FileSystemEventArgs e)
    {
        lock (locker)
        {
            // The filter matches the file name in any subdirectory, so only the exact full path
            // counts; the null check drops events arriving after Stop.
            if (fileSystemWatcher != null && String.Compare(e.FullPath, this.path, StringComparison.OrdinalIgnoreCase) == 0)
                InvokeChanged();
        }
    }

    private void Directory_OnRenamed(object sender, RenamedEventArgs e)
    {
        // Fires when the parent directory is renamed away or renamed into place and the file
        // exists at the new location, or when the file itself is renamed away.
        if ((String.Compare(e.OldFullPath, this.directoryPath, StringComparison.OrdinalIgnoreCase) == 0) && File.Exists(Path.Combine(e.FullPath, this.filter))
                || (String.Compare(e.FullPath, this.directoryPath, StringComparison.OrdinalIgnoreCase) == 0) && File.Exists(Path.Combine(e.FullPath, this.filter))
                || String.Compare(e.OldFullPath, this.path, StringComparison.OrdinalIgnoreCase) == 0)
        {
            InvokeChanged();
        }
    }

    private void InvokeChanged()
    {
        Changed(this, EventArgs.Empty);
    }
}
