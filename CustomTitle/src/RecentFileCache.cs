using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Keeps the document last named for each window; it answers while that window's title stays the
/// same.
/// </summary>
public class RecentFileCache
{
    /// <summary>How many jump-list lookups may find no path before the rule's name is cached.</summary>
    private const int MaxJumpListFileRetries = 3;

    private readonly Dictionary<nint, (string WindowTitle, DocumentInfo Document)> m_documents = new();
    private int m_jumpListFileRetries;

    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (!m_documents.TryGetValue(application.WindowHandle, out var cached))
            return null;
        if (cached.WindowTitle == application.WindowTitle)
            return cached.Document;

        // A new title means a new document: it gets its own jump-list retries.
        m_documents.Remove(application.WindowHandle);
        m_jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo document)
    {
        m_documents[application.WindowHandle] = (application.WindowTitle, document);
        m_jumpListFileRetries = 0;
    }

    /// <summary>Counts one more retry when asked to, and tells whether the limit is exceeded.</summary>
    public bool CheckJumpListFileRetryExceeded(bool countRetry)
    {
        if (countRetry)
            m_jumpListFileRetries++;
        return m_jumpListFileRetries > MaxJumpListFileRetries;
    }
}
