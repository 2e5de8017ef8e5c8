// Stand-in for the host program: document tracking, the part of the host that asks plug-ins which
// document the active window shows.
using Finkit.ManicTime.Shared;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The active window as the tracker sees it.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProductMajorPart { get; set; }
        public IntPtr WindowHandle { get; set; }
        public int? ProcessId { get; set; }
    }

    public class DocumentInfo
    {
        public const string FilesystemDocument = "Files";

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
        NoCaching,
        DisableCache,
        DocumentRequired,
        UpToAutomaticDestinationName
    }

    /// <summary>How the host calls a retriever: lower call orders are asked first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; } = 10;
    }

    /// <summary>
    /// A document remembered for one window: it stays up to date for a while and matches the same
    /// process and window title.
    /// </summary>
    public class DocumentCache
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

        private readonly ApplicationInfo _application;
        private readonly DateTime _cachedAt;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption cacheOption)
        {
            _application = application;
            Document = document;
            _cachedAt = Clock.Now();
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => Clock.Now() - _cachedAt < Lifetime;

        public bool IsMatch(ApplicationInfo application) =>
            string.Equals(application.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && application.ProcessId == _application.ProcessId
            && application.WindowTitle == _application.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Asks for the document only when the retriever handles the process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.DocumentTracking
{
    public static class KnownDocumentTypes
    {
        public const string Url = "Url";
    }
}

namespace Finkit.ManicTime.Common
{
    public static class SystemDocumentTypes
    {
        public const string Url = "Url";
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        NonActive
    }

    public enum ApplicationStatusCacheOption
    {
        None
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusCacheOption ApplicationStatusCacheOption { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    /// <summary>Tells whether the active window counts as active use.</summary>
    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}
