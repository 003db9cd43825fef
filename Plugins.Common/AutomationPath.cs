using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>One step of an automation path: a child of this control type, and of this name where one is given.</summary>
public class AutomationNodeRule(ControlType controlType, string name = null)
{
    public ControlType ControlType { get; } = controlType;
    public string Name { get; } = name;

    public bool Matches(AutomationElement element) =>
        element.Current.ControlType == ControlType && (Name == null || element.Current.Name == Name);
}

/// <summary>
/// Walks from a window's automation element down the rules, taking at each step the first child
/// that matches, and reads the value of the element reached.
/// </summary>
public class AutomationPath(AutomationNodeRule[] pathNodes, ILogger logger, bool flag)
{
    public bool TestPath(nint windowHandle) => FindElement(windowHandle) != null;

    public string GetTextValue(nint windowHandle)
    {
        var element = FindElement(windowHandle);
        try
        {
            return element == null ? null : ((ValuePattern)element.GetCurrentPattern(ValuePattern.Pattern)).Current.Value;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Reading the automation value failed");
            return null;
        }
    }

    public Uri GetUrlValue(nint windowHandle) =>
        Uri.TryCreate(GetTextValue(windowHandle), UriKind.Absolute, out var url) ? url : null;

    private AutomationElement FindElement(nint windowHandle)
    {
        try
        {
            var element = AutomationElement.FromHandle(windowHandle);
            foreach (var rule in pathNodes)
            {
                element = element.FindAll(TreeScope.Children, Condition.TrueCondition).FirstOrDefault(rule.Matches);
                if (element == null)
                    return null;
            }

            return element;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Walking the automation path failed");
            return null;
        }
    }
}

/// <summary>Names the document of a window from its automation tree.</summary>
public interface IAutomationDocumentRetreiver
{
    bool TestRules(IntPtr windowHandle);

    DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);
}
