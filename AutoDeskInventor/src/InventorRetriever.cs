using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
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

    /// <summary>
    /// Asks the running Inventor for its active document, late-bound; while Inventor is busy it
    /// answers "retry later", and the document last seen in that window stands in.
    /// </summary>
    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        var windowKey = application.WindowHandle.ToString();
        try
        {
            dynamic inventor = MarshalEx.GetActiveObject("Inventor.Application");
            string fullFileName = inventor.ActiveDocument?.FullFileName;
            if (string.IsNullOrEmpty(fullFileName))
            {
                return null;
            }

            return _documentCache[windowKey] = new DocumentInfo
            {
                DocumentGroupName = Path.GetFileName(fullFileName),
                DocumentName = fullFileName,
            };
        }
        catch (COMException e) when (unchecked((uint)e.ErrorCode) == ServerCallRetryLater)
        {
            return _documentCache.GetValueOrDefault(windowKey);
        }
        catch (COMException)
        {
            // Inventor is not running.
            return null;
        }
    }
}
