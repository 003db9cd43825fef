/*
 * Registers fake window trees under numeric handles and reads them through the test host's
 * Document lookup or straight through the Edge automation helper. The window table is static and
 * shared by all tests, so each test uses its own handles and Dispose empties the table.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Plugins.EdgeChromium;
using UIAComWrapper;
using Xunit;

namespace Tests;

public class AutomationRetrieverTests : IDisposable
{
    private readonly TestHost test = new();

    // Nests the typed elements, the first being the window's child and the last holding the value.
    private static string Window(string value, params string[] types)
    {
        // Example: Window("v", "Pane", "Group", "Edit") starts from the Edit leaf holding "v",
        // wraps it in Group and then Pane (the leading types in reverse), and hangs Pane under an
        // untyped root, which parses as Window by default. Values are pasted in unescaped, so they
        // must hold no quotes or backslashes.
        var tree = $"{{\"type\": \"{types[^1]}\", \"value\": \"{value}\"}}";
        foreach (var type in types[..^1].Reverse())
            tree = $"{{\"type\": \"{type}\", \"children\": [{tree}]}}";
        return $"{{\"children\": [{tree}]}}";
    }

    [Fact]
    public void MediaPlayerTrackFromEachVersion()
    {
        // The two trees differ only in their middle element, Group for handle 10 and Custom for
        // handle 11, and each must still yield its track.
        AutomationElement.RegisterWindows($"{{\"10\": {Window("Blue in Green", "Pane", "Group", "Edit")}, \"11\": {Window("So What", "Pane", "Custom", "Edit")}}}");

        Assert.Equal("Blue in Green", test.Document("wmplayer", 12, "Windows Media Player", handle: 10).DocumentName);
        Assert.Equal("So What", test.Document("wmplayer", 10, "Windows Media Player", handle: 11).DocumentGroupName);
    }

    [Fact]
    public void EdgeAutomationReadsUrlFromEachLayout()
    {
        AutomationElement.RegisterWindows($"{{\"20\": {Window("https://example.org/a", "Pane", "Pane", "Pane", "Pane", "Pane", "ToolBar", "Group", "Edit")}, " +
                                          $"\"21\": {Window("https://example.org/b", "Pane", "Pane", "Pane", "Pane", "ToolBar", "Group", "Edit")}}}");
        var automation = new EdgeChromium92UrlRetreiver.EdgeChromiumAutomation(test.Host.Services.GetRequiredService<ILoggerFactory>());

        var current = automation.GetDocumentFromProcess(20);
        // The group name is the URL's host and the type is "info"; TestRules accepts only the
        // layout with five panes above the toolbar.
        Assert.Equal(("example.org", "https://example.org/a", "info"), (current.DocumentGroupName, current.DocumentName, current.DocumentType));
        Assert.Equal("https://example.org/b", automation.GetDocumentFromProcess(21).DocumentName);
        Assert.True(automation.TestRules(20));
        Assert.False(automation.TestRules(21));
    }

    [Fact]
    public void ClockShortTreeOrOtherProcessGiveNothing()
    {
        // Handle 30 holds a clock-like value, handle 31 is one level short, with Group as its
        // leaf, and handle 32 is a full tree that counts only for wmplayer.
        AutomationElement.RegisterWindows($"{{\"30\": {Window("01:23", "Pane", "Group", "Edit")}, \"31\": {Window("Song", "Pane", "Group")}, \"32\": {Window("Song", "Pane", "Group", "Edit")}}}");

        Assert.Null(test.Document("wmplayer", 12, "Windows Media Player", handle: 30));
        Assert.Null(test.Document("wmplayer", 12, "Windows Media Player", handle: 31));
        Assert.Null(test.Document("vlc", 12, "Windows Media Player", handle: 32));
        Assert.NotNull(test.Document("wmplayer", 12, "Windows Media Player", handle: 32));
    }

    public void Dispose()
    {
        // Empties the static window table so that these handles never reach later tests.
        AutomationElement.ClearWindows();
        test.Dispose();
    }
}
