/*
 * Tells whether a process name is Edge's, "msedge" in any letter case.
 */
namespace ManicTime.Client.Plugins.EdgeChromium;

public static class EdgeChromiumHelper
{
    public static bool IsEdgeChromium(string processName) =>
        string.Equals(processName, "msedge", StringComparison.OrdinalIgnoreCase);
}
