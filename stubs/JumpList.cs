// Stand-in for the JumpList library (not served): reads the DestList stream of an automatic
// jump-list file (a compound file, opened through OpenMcdf).
using System.Text;
using OpenMcdf;

namespace JumpList
{
    using global::JumpList.Automatic;

    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, Encoding.Unicode);
            return new AutomaticDestination(path, DestList.Read(reader));
        }
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
        {
            SourceFile = sourceFile;
            AppId = new AppIdInfo(System.IO.Path.GetFileNameWithoutExtension(sourceFile));
            DestListEntries = destListEntries;
        }

        public string SourceFile { get; }
        public AppIdInfo AppId { get; }
        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    /// <summary>
    /// The DestList layout: a 32-byte header (version at 0, entry count at 4), then the entries, each
    /// with its last-modified FILETIME at 100 and its UTF-16 path after a length (at 128 from version
    /// 3 on, followed by 4 more bytes; at 112 in version 1).
    /// </summary>
    internal static class DestList
    {
        public static IReadOnlyList<DestListEntry> Read(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);
            var lengthOffset = version >= 3 ? 128 : 112;
            var entries = new List<DestListEntry>(count);
            for (var i = 0; i < count; i++)
            {
                var fixedPart = reader.ReadBytes(lengthOffset + 2);
                if (fixedPart.Length < lengthOffset + 2)
                    throw new EndOfStreamException("DestList entry is cut short.");
                var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(fixedPart, 100));
                var pathLength = BitConverter.ToUInt16(fixedPart, lengthOffset);
                var path = Encoding.Unicode.GetString(reader.ReadBytes(pathLength * 2));
                if (version >= 3)
                    reader.ReadBytes(4);
                entries.Add(new DestListEntry(path, lastModified));
            }
            return entries;
        }
    }
}
