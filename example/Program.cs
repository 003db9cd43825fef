/*
 * Parses host options, builds a PluginHost from them and runs one command. "document" asks the
 * retrievers about a described window, "day" loads one day of a timeline through its day view
 * loader, and "fetch" lists a timeline's activities between two dates. Options may stand anywhere,
 * each taking the argument after it, and everything else is positional. The exit code is 0 on
 * success, 1 when a command yields no result or fails, and 2 for usage errors.
 */
using System.Globalization;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Common.Win32.COM;
using Inventor;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Plays the host's part on the command line: [options] <command> <arguments>.
var options = new HostOptions();
var positional = new List<string>();
// An option given last, with no value after it, makes args[++i] throw IndexOutOfRangeException.
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--data-dir": options.DataDir = Path.GetFullPath(args[++i]); break;
        case "--plugin-dir": options.PluginDir = Path.GetFullPath(args[++i]); break;
        case "--inventor":
            // Registers an InventorApplication, whose active document is built from the next
            // argument, as the active COM object named Inventor.Application.
            MarshalEx.RegisterActiveObject("Inventor.Application", new InventorApplication { ActiveDocument = new InventorDocument(args[++i]) });
            break;
        case "--setting":
            // The argument is split at the first '=' only: "a=b=c" sets a to "b=c", and an
            // argument without '=' gives one part, so setting[1] throws.
            var setting = args[++i].Split('=', 2);
            options.Settings[setting[0]] = setting[1];
            break;
        case "--windows": UIAComWrapper.AutomationElement.RegisterWindows(File.ReadAllText(args[++i])); break;
        default: positional.Add(args[i]); break;
    }
}

// Without a command, the usage goes to standard error and the exit code is 2.
if (positional.Count == 0)
{
    Console.Error.WriteLine("usage: Example [options] document <process> <major version|-> <title> <process id> <window handle>");
    Console.Error.WriteLine("       Example [options] day <timeline file> <yyyy-MM-dd>");
    Console.Error.WriteLine("       Example [options] fetch <timeline file> <yyyy-MM-dd> <yyyy-MM-dd>");
    return 2;
}

// The host is built only after parsing, because its constructor reads the options.
using var host = new PluginHost(options);
switch (positional[0])
{
    // The when clauses check the argument count, so a known command with the wrong count falls
    // through to default.
    case "document" when positional.Count == 6:
        // ProductMajorPart is null for "-" or anything that is not an integer; the process id and
        // the window handle must parse, or Parse throws.
        var document = host.GetDocument(new ApplicationInfo
        {
            ProcessName = positional[1],
            ProductMajorPart = int.TryParse(positional[2], out var major) ? major : null,
            WindowTitle = positional[3],
            ProcessId = int.Parse(positional[4]),
            WindowHandle = nint.Parse(positional[5]),
        });
        Console.WriteLine(document == null
            ? "no document"
            : $"group: {document.DocumentGroupName}\nname: {document.DocumentName}\ntype: {document.DocumentType}");
        return 0;
    case "day" when positional.Count == 3:
        // The date is read with the invariant culture; the loader's error is shown only when no
        // result came back.
        var (result, error) = host.LoadDay(host.LoadTimeline(positional[1]), DateTime.Parse(positional[2], CultureInfo.InvariantCulture));
        if (result == null)
        {
            Console.WriteLine($"no result{(error == null ? "" : ": " + error.Message)}");
            return 1;
        }

        PrintActivities(result.Activities);
        return 0;
    case "fetch" when positional.Count == 4:
        try
        {
            // The try also covers the enumeration inside PrintActivities, so errors raised while
            // the activities are being fetched are reported too.
            PrintActivities(host.Fetch(host.LoadTimeline(positional[1]), DateNumber(positional[2]), DateNumber(positional[3])));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"error: {e.Message}");
            return 1;
        }
    default:
        Console.Error.WriteLine($"unknown command or wrong arguments: {string.Join(' ', positional)}");
        return 2;
}

// Any date DateTime.Parse accepts becomes its yyyyMMdd digits as one integer, the form Fetch
// takes.
static int DateNumber(string date) => int.Parse(DateTime.Parse(date, CultureInfo.InvariantCulture).ToString("yyyyMMdd"));

static void PrintActivities(IEnumerable<Activity> activities)
{
    // Tab-separated: the time range, the group name (empty when there is no group), and the
    // activity name, with " (inactive)" added for inactive activities.
    foreach (var activity in activities)
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}\t{activity.Group?.DisplayName}\t{activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}");
}
