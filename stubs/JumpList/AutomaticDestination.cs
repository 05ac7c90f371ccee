// Stand-in for the JumpList library: reads an automatic destinations jump list, a compound file
// whose DestList stream lists the items an application used recently.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    /// <summary>
    /// DestList: a 32-byte header (version, entry count, ...), then per entry a fixed part that
    /// holds the last-used FILETIME at offset 100 and ends with the path length in characters,
    /// then the UTF-16 path. From version 3 the fixed part is 16 bytes longer and a 4-byte field
    /// follows the path.
    /// </summary>
    public AutomaticDestination(string sourceFile)
    {
        using var root = RootStorage.OpenRead(sourceFile);
        using var stream = root.OpenStream("DestList");
        using var reader = new BinaryReader(stream);
        var version = reader.ReadInt32();
        var entryCount = reader.ReadInt32();
        reader.ReadBytes(24);
        var fixedPartLength = version >= 3 ? 128 : 112;
        for (var i = 0; i < entryCount; i++)
        {
            var fixedPart = reader.ReadBytes(fixedPartLength);
            var lastUsed = DateTime.FromFileTimeUtc(BitConverter.ToInt64(fixedPart, 100));
            var path = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
            if (version >= 3)
                reader.ReadInt32();
            DestListEntries.Add(new DestListEntry(path, lastUsed));
        }
    }

    public List<DestListEntry> DestListEntries { get; } = new List<DestListEntry>();
}

public class DestListEntry
{
    public DestListEntry(string path, DateTime lastUsed)
    {
        Path = path;
        LastUsed = lastUsed;
    }

    public string Path { get; }

    public DateTime LastUsed { get; }
}
