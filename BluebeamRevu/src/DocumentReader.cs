/// <summary>
/// Deserializes a binary recent-files list into immutable DocumentRecord objects. ReadDocuments
/// skips a fixed header, reads a record count, then for each record skips a prefix and lets
/// ReadRecordBody read the fields in their fixed order.
/// </summary>
internal class DocumentRecord(
    string directory,
    string fileName,
    DateTime modifiedUtc,
    int revision,
    string category,
    string description)
{
    public string Directory { get; } = directory;
    public string FileName { get; } = fileName;
    public DateTime ModifiedUtc { get; } = modifiedUtc;

    // ReSharper disable once UnusedMember.Local
    public int Revision { get; } = revision;

    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    public string Category { get; } = category;
    public string Description { get; } = description;
}

internal static class DocumentReader
{
    public static DocumentRecord[] ReadDocuments(BinaryReader reader)
    {
        reader.ReadUInt32();
        reader.ReadInt64();
        uint recordCount = reader.ReadUInt32();
        // Range serves only as a counter, and a count of zero gives an empty array. ToArray reads
        // every record before returning, so the caller can dispose the reader afterwards.
        return Enumerable.Range(1, (int)recordCount)
            .Select(_ =>
            {
                reader.ReadInt64();
                reader.ReadBoolean();
                return ReadRecordBody(reader);
            })
            .ToArray();
    }

    private static DocumentRecord ReadRecordBody(BinaryReader reader)
    {
        string directory = reader.ReadString();
        string fileName = reader.ReadString();
        DateTime date = new(reader.ReadInt64());
        int revision = reader.ReadInt32();
        string category = reader.ReadString();
        string description = reader.ReadString().Trim();
        return new DocumentRecord(directory, fileName, date, revision, category, description);
    }
}
