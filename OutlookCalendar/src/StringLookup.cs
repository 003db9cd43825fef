/// <summary>
/// Looks up the plug-in's hidden strings. The string table and the code that reads it are not part
/// of these sources, so this is only its build form.
/// </summary>
internal static class StringLookup
{
    public static string GetString(int id) =>
        throw new NotSupportedException("The hidden string table is not part of these sources.");
}
