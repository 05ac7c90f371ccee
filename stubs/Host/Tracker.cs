// Stand-in for the host program: the application tracker's document retriever types, with only the
// members the plug-ins call.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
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
        CacheOnly
    }

    /// <summary>
    /// The tracker asks its document retrievers in ascending CallOrder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public class JumpListDocStats
    {
    }
}
