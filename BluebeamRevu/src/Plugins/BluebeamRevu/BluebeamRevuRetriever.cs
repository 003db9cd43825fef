/*
 * Identifies the PDF open in Revu or Revō by taking a name from the window title and looking it up
 * in that major version's recent-files cache. GetDocumentInfo extracts the name, then
 * UpdateLastCacheVersion loads or refreshes the cache through DocumentReader. The matching record
 * is then mapped to a DocumentInfo with its full path. Parsed caches and the cache file's write
 * time are kept per version, so a file is reread only after it changes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.BluebeamRevu;

// Retriever for Bluebeam Revō window titles.
// Example: "ProductX-ProjectiveGeometry.pdf - Revo"
// * Attempt to match from the recent files cache by file name without extension
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheUntilAppCloses)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Write time of each version's cache file when it was last read, compared to decide whether to
    /// reread.
    /// </summary>
    private readonly Dictionary<int, DateTime> _cacheLastModifiedTimes = [];
    /// <summary>
    /// Records keyed by file name without extension. An empty dictionary marks a missing file, and
    /// null marks a failed read.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> _documentCaches = [];

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        var processName = application.ProcessName;
        if (processName is null)
        {
            return false;
        }

        return processName.IsAnyOfIgnoringCase("Revo", "Revu");
    }

    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        if (!application.ProductMajorPart.HasValue)
        {
            return null;
        }

        try
        {
            var documentNameInTitle = GetDocumentNameInWindowTitle(application.WindowTitle);
            if (documentNameInTitle is null)
            {
                return null;
            }

            // Must run before the lookup so this version's entry reflects the current file.
            UpdateLastCacheVersion(application.ProductMajorPart.Value);
            IReadOnlyDictionary<string, DocumentRecord>? cacheFilesInfo =
                _documentCaches.GetValueOrDefault(application.ProductMajorPart.Value);
            var cachedDocument =
                cacheFilesInfo?.GetValueOrDefault(documentNameInTitle.TrimEnd('*')); // Remove extra chars
            if (cachedDocument is null)
            {
                ApplicationLog.WriteInfo($"Not able to parse revu name from window title: {documentNameInTitle}");
                return null;
            }

            return ParseCachedDocumentInfo(cachedDocument);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    private static string? GetDocumentNameInWindowTitle(string? windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // The .pdf pattern is tried first, so "ProductX-ProjectiveGeometry.pdf - Revo" yields
        // "ProductX-ProjectiveGeometry". If that gives null, the lazy pattern stops before the
        // first run of extensions: "Notes.v2.txt - Revu" yields "Notes".
        return GetFullName("""(?:[A-Z]:)?[\\/]?(.*)(\.pdf)""", windowTitle) ?? GetFullName("""(.*?\S)(\.\w+)+""", windowTitle);
    }

    private void UpdateLastCacheVersion(int majorVersion)
    {
        var cacheFileInfo = new FileInfo(GetCacheFilePath(majorVersion));
        if (!cacheFileInfo.Exists)
        {
            // The empty entry means the error is logged only once per version. No write time is
            // recorded, so the file is read once it appears.
            if (!_documentCaches.ContainsKey(majorVersion))
            {
                ApplicationLog.WriteError($"File not exist: {cacheFileInfo.FullName}");
                _documentCaches.Add(majorVersion, ReadOnlyDictionary<string, DocumentRecord>.Empty);
            }

            return;
        }

        // A null entry left by a failed read forces a retry on the next call.
        if (_documentCaches.GetValueOrDefault(majorVersion) is not null
            &&
            (cacheFileInfo.LastWriteTimeUtc == _cacheLastModifiedTimes.GetValueOrDefault(majorVersion)))
        {
            return;
        }

        // When records share a name without extension, only the one with the latest ModifiedUtc is
        // kept.
        _documentCaches[majorVersion] = ReadDocumentCache(cacheFileInfo)
            ?.Select(v => new
            {
                FileNameWithoutExtension = Path.GetFileNameWithoutExtension(v.FileName),
                RecentFile = v,
            })
            .GroupBy(v => v.FileNameWithoutExtension)
            .Select(g => g.OrderByDescending(l => l.RecentFile.ModifiedUtc).First())
            .ToDictionary(v => v.FileNameWithoutExtension, v => v.RecentFile);
        _cacheLastModifiedTimes[majorVersion] = cacheFileInfo.LastWriteTimeUtc;
    }

    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    private DocumentRecord[]? ReadDocumentCache(FileInfo cacheFileInfo)
    {
        try
        {
            // The stream and the reader are disposed on return, after ReadDocuments has built the
            // full array. Any read or format error is logged and gives null.
            using var fileStream = cacheFileInfo.OpenRead();
            using var reader = new BinaryReader(fileStream, Encoding.UTF8);
            return DocumentReader.ReadDocuments(reader);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError($"Failed parsing cache file {cacheFileInfo.FullName}", ex);
            return null;
        }
    }

    /// <summary>
    /// The type is always PDF, whatever the file's extension.
    /// </summary>
    private DocumentInfo ParseCachedDocumentInfo(DocumentRecord cachedDocument) =>
        new()
        {
            DocumentGroupName = cachedDocument.FileName,
            DocumentName = Path.Combine(cachedDocument.Directory, cachedDocument.FileName),
            DocumentType = "PDF",
        };

    /// <summary>
    /// For example, major version 20 gives LocalApplicationData\Revu 20\RevoRecentFiles.cache.
    /// </summary>
    private string GetCacheFilePath(int majorVersion) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        $"Revu {majorVersion}",
        "RevoRecentFiles.cache");

    private static string? GetFullName(string regex, string windowTitle)
    {
        Match match;
        try
        {
            // A regex exception is logged and treated as no name.
            match = Regex.Match(windowTitle, regex);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }

        if (!match.Success && match.Groups.Count < 2)
        {
            return null;
        }

        // Returns the first capture group, trimmed, which holds the name without its extension.
        return match.Groups
            .Cast<Group>()
            .Skip(1)
            .Select(g => g.ToString().Trim())
            .FirstOrDefault();
    }
}
