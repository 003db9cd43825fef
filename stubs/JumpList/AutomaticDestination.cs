// Replacement for the JumpList library's automatic destinations reader: reads the DestList stream
// of a Windows jump-list file (`*.automaticDestinations-ms`, an OLE compound file), which lists
// the application's recent files with their paths and last-modified times.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

public class DestListEntry(string path, DateTimeOffset lastModified)
{
    public string Path { get; } = path;
    public DateTimeOffset LastModified { get; } = lastModified;
}

public class AutomaticDestination
{
    private const int HeaderSize = 32;

    public IReadOnlyList<DestListEntry> DestListEntries { get; }

    private AutomaticDestination(IReadOnlyList<DestListEntry> destListEntries) => DestListEntries = destListEntries;

    public static AutomaticDestination Load(string path)
    {
        using var root = RootStorage.OpenRead(path);
        using var stream = root.OpenStream("DestList");
        using var reader = new BinaryReader(stream, Encoding.Unicode);
        var version = reader.ReadInt32();
        var count = reader.ReadInt32();
        reader.ReadBytes(HeaderSize - 8);
        // Windows 10 entries (version 3 and later) carry 16 more bytes before the path and 4 after it.
        var entryHeaderSize = version >= 3 ? 128 : 112;
        var entries = new List<DestListEntry>();
        for (var i = 0; i < count; i++)
        {
            var header = reader.ReadBytes(entryHeaderSize);
            var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(header, 100));
            var pathLength = reader.ReadUInt16();
            entries.Add(new DestListEntry(new string(reader.ReadChars(pathLength)), lastModified));
            if (version >= 3)
                reader.ReadInt32();
        }

        return new AutomaticDestination(entries);
    }
}
