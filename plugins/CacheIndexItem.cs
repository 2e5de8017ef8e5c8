/// <summary>
/// Reads a binary document list into immutable DocumentEntry records. ReadDocuments consumes a
/// header and a record count, then skips a prefix on each record before ReadItem reads that entry's
/// fields in a fixed order.
/// </summary>
internal class DocumentEntry(
    string directory,
    string fileName,
    DateTime lastWriteUtc,
    int number,
    string category,
    string owner)
{
    public string Directory { get; } = directory;
    public string FileName { get; } = fileName;
    public DateTime LastWriteUtc { get; } = lastWriteUtc;
    public int Number { get; } = number;
    public string Category { get; } = category;
    public string Owner { get; } = owner;
}

internal static class DocumentReader
{
    private static DocumentEntry ReadItem(BinaryReader reader)
    {
        var directory = reader.ReadString();
        var fileName = reader.ReadString();
        // The stored Int64 is taken as DateTime ticks, so Kind is Unspecified. Only the owner
        // string is trimmed.
        var lastWriteUtc = new DateTime(reader.ReadInt64());
        var number = reader.ReadInt32();
        var category = reader.ReadString();
        var owner = reader.ReadString().Trim();

        return new DocumentEntry(directory, fileName, lastWriteUtc, number, category, owner);
    }

    public static DocumentEntry[] ReadDocuments(BinaryReader rdr)
    {
        // These two header values are read only to advance the stream. Any short stream throws
        // EndOfStreamException.
        _ = rdr.ReadUInt32();
        rdr.ReadInt64();
        var count = rdr.ReadUInt32();
        return Enumerable.Range(1, (int)count).Select(_ =>
        {
            rdr.ReadInt64();
            rdr.ReadBoolean();
            return ReadItem(rdr);
        }).ToArray();
    }
}
