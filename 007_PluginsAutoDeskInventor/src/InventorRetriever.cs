using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoDeskInventor;

/// <summary>
/// Document retriever for Autodesk Inventor. 
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.SingleProcess)]
public class InventorRetriever : DocumentRetreiverBase
{
    private const uint ServerCallRetryLater = 0x8001010A;

    private readonly Dictionary<string, DocumentInfo> _documentCache = [];

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase);
    }
}
