namespace Plugins.EdgeChromium;

using ManicTime.Client.Plugins.EdgeChromium;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.BasedOnWindowTitle, CallOrder = 3)]
public class EdgeChromium92UrlRetreiver : IDocumentRetreiver
{
    public class EdgeChromiumAutomation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath matchPath;
        private readonly AutomationPath matchPath86;
        private readonly ILogger<EdgeChromiumAutomation> logger;

        public EdgeChromiumAutomation(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<EdgeChromiumAutomation>();
            matchPath = new(
                pathNodes:
                [
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.ToolBar),
                    new AutomationNodeRule(ControlType.Group),
                    new AutomationNodeRule(ControlType.Edit)],
                logger, true);
            matchPath86 = new(
            pathNodes:
            [
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.ToolBar),
                new AutomationNodeRule(ControlType.Group),
                new AutomationNodeRule(ControlType.Edit)],
            logger, true);
        }

        public bool TestRules(IntPtr windowHandle) => matchPath.TestPath(windowHandle);

        public DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
        {
            var url = matchPath.GetUrlValue(windowHandle);

            if (url != null)
                return new DocumentInfo()
                {
                    DocumentGroupName = url.Host,
                    DocumentName = url.ToString(),
                    DocumentType = "info"
                };

            var url86 = matchPath86.GetUrlValue(windowHandle);
            if (url86 != null)
                return new DocumentInfo()
                {
                    DocumentGroupName = url86.Host,
                    DocumentName = url86.ToString(),
                    DocumentType = "info"
                };

            return null;
        }
    }
    readonly ILoggerFactory _loggerFactory;
    private IAutomationDocumentRetreiver automationDocumentRetreiver;
    private readonly ILogger<EdgeChromium92UrlRetreiver> logger;

    public EdgeChromium92UrlRetreiver(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<EdgeChromium92UrlRetreiver>();
    }

    private IAutomationDocumentRetreiver Create(IntPtr handle)
    {
        var automation = new EdgeChromiumAutomation(_loggerFactory);

        try
        {
            var valid = automation.TestRules(handle);
            logger.LogInformation("Edge Automation getDocument , Validity: " + valid);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Edge Chromium Automation", []);
        }

        return automation;
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (
            CanGetCurrentDocument(application.ProcessName, application.ProductMajorPart, application.WindowTitle))            
        {

            if (this.automationDocumentRetreiver == null)
                this.automationDocumentRetreiver = Create(application.WindowHandle);
            if (this.automationDocumentRetreiver == null)
                return null;
            return this.automationDocumentRetreiver.GetDocumentFromProcess(application.WindowHandle);
        }
        return null;
    }

    private static bool CanGetCurrentDocument(string processName, int? processMajorVersion, string activeTabName)
    {
        if (!EdgeChromiumHelper.IsEdgeChromium(processName))
            return false;
        int minVersion = ConstantTables.GetInt(3);
        if (!(processMajorVersion >= minVersion))
            return false;
        int maxVersion = ConstantTables.GetInt(9);
        return processMajorVersion < maxVersion;
    }
}
