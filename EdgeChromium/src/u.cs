using System.IO;

/// <summary>
/// Opens the plug-in's hidden constant table. The table and the code that reads it are not part
/// of these sources, so this is only its build form.
/// </summary>
internal static class u
{
    public static Stream fc(Stream stream) =>
        throw new NotSupportedException("The hidden constant table is not part of these sources.");
}
