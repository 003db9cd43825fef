// Stand-in for the host's tracker API: the document retriever contract that the tracker asks
// about the active window, and the plug-in service hook.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Lets a plug-in add its services to the host's service collection.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The active window as the tracker sees it.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProductMajorPart { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        BasedOnWindowTitle,
        WindowTitleMatters,
        SingleProcess,
        CacheUntilAppCloses
    }

    /// <summary>How the tracker caches a retriever's answers, and in which order it asks them.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Asks for a document only when the window belongs to the retriever's process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
