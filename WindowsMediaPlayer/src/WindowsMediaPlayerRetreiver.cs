using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;
using Plugins.Common;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer;

public class WindowsMediaPlayerRetreiver : IDocumentRetreiver
{
    private readonly AutomationPath _currentTrackPath;
    private readonly ILogger<WindowsMediaPlayerRetreiver> _logger;

    public WindowsMediaPlayerRetreiver(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<WindowsMediaPlayerRetreiver>();

        _currentTrackPath = new AutomationPath([
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Group, null),
            new AutomationNodeRule(ControlType.Edit, null)
        ], _logger, false);
    }

    private static bool WindowsMediaPlayerIsSupportedProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "wmplayer", StringComparison.CurrentCultureIgnoreCase) &&
               application.ProductMajorPart >= 11;
    }

    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        if (!WindowsMediaPlayerIsSupportedProcess(application))
            return null;

        return GetDocumentFromProcess(application.WindowHandle);
    }

    public DocumentInfo? GetDocumentFromProcess(nint windowHandle)
    {
        string? currentTrack = _currentTrackPath.GetTextValue(windowHandle);
        if (currentTrack == null || TimeSpan.TryParse(currentTrack, out _))
            return null;

        return new DocumentInfo
        {
            DocumentGroupName = currentTrack,
            DocumentName = currentTrack,
            DocumentType = "WindowsMediaPlayer"
        };
    }
}
