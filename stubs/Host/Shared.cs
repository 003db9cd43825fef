// Stand-in for the host's shared helpers: logging, string and COM helpers.
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's application log; this stand-in writes each entry to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) => Write("INFO", Format(message, args));

        public static void WriteError(string message, params object[] args) => Write("ERROR", Format(message, args));

        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message, Exception exception) => Write("ERROR", message + ": " + exception);

        // Fills "{name}" or "{$name}" placeholders with the arguments in order.
        private static string Format(string message, object[] args)
        {
            var index = 0;
            return Regex.Replace(message, @"\{\$?\w+\}", m => index < args.Length ? Convert.ToString(args[index++]) : m.Value);
        }

        private static void Write(string level, string text) => Console.Error.WriteLine($"{DateTime.Now:O} {level} {text}");
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    /// <summary>
    /// There is no COM here: the running object table is a list of objects that the example or a
    /// test registered as running.
    /// </summary>
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);
        private static readonly Dictionary<string, object> RunningObjects = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterActiveObject(string progId, object instance)
        {
            lock (RunningObjects) RunningObjects[progId] = instance;
        }

        public static void RevokeActiveObject(string progId)
        {
            lock (RunningObjects) RunningObjects.Remove(progId);
        }

        public static object GetActiveObject(string progId)
        {
            lock (RunningObjects)
            {
                return RunningObjects.TryGetValue(progId, out var instance)
                    ? instance
                    : throw new COMException($"Operation unavailable: {progId}", MK_E_UNAVAILABLE);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs an IO action, trying again a few times while the file is in use.</summary>
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }
}
