/*
 * Stand-in for the desktop client's document-tracking API, as the document retriever plug-ins
 * call it: the application being tracked, the document found in it, the retriever contract with
 * its attribute and base class, and the document cache. Plain working behaviour, no UI.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The foreground application as the tracker sees it.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int ProcessId { get; set; }
    }

    public class DocumentInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string DocumentType { get; set; }

        public override string ToString() => $"path: {Path}, name: {Name}, type: {DocumentType}";
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None = 0,
        CheckProcess,
        Agressive
    }

    /// <summary>
    /// A document found for an application. It stays valid for the same window title; with the
    /// option CheckProcess, the process must also stay the same.
    /// </summary>
    public class DocumentCache
    {
        readonly ApplicationInfo _applicationInfo;
        readonly DocumentCacheOption _option;

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option)
        {
            _applicationInfo = applicationInfo;
            DocumentInfo = documentInfo;
            _option = option;
        }

        public DocumentInfo DocumentInfo { get; }

        public bool IsValidFor(ApplicationInfo applicationInfo) =>
            applicationInfo.WindowTitle == _applicationInfo.WindowTitle
            && (_option != DocumentCacheOption.CheckProcess
                || (applicationInfo.ProcessId == _applicationInfo.ProcessId
                    && string.Equals(applicationInfo.ProcessName, _applicationInfo.ProcessName, StringComparison.OrdinalIgnoreCase)));
    }
}

namespace Finkit.ManicTime.Shared.DocumentTracking
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public static class ManicTimePluginLogger
    {
        public static void LogException(Exception exception) => ExceptionLogger.Log(exception);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using Finkit.ManicTime.Shared.DocumentTracking;

    /// <summary>Asks for the document only when the application is the retriever's own.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
