// Stand-in for HDiffPatch's diff format, which cannot be had here. This is this project's own simple
// format, not HDiffPatch's: the new file is the old file's common prefix, a replaced middle and the old
// file's common suffix. The stand-in publish command writes it and the hpatchz stand-in applies it.
using System.Security.Cryptography;

namespace HPatchStandIn;

public static class SimpleDiff
{
    private static readonly byte[] Magic = "SDIF"u8.ToArray();

    /// <summary>Layout: magic, old length, old SHA-256, prefix length, suffix length, middle length, middle bytes.</summary>
    public static byte[] Create(byte[] oldData, byte[] newData)
    {
        int limit = Math.Min(oldData.Length, newData.Length);
        int prefix = 0;
        while (prefix < limit && oldData[prefix] == newData[prefix])
            prefix++;
        int suffix = 0;
        while (suffix < limit - prefix && oldData[^(suffix + 1)] == newData[^(suffix + 1)])
            suffix++;

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Magic);
        writer.Write((long)oldData.Length);
        writer.Write(SHA256.HashData(oldData));
        writer.Write((long)prefix);
        writer.Write((long)suffix);
        var middle = newData.AsSpan(prefix, newData.Length - prefix - suffix);
        writer.Write((long)middle.Length);
        writer.Write(middle);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Throws InvalidDataException when the diff is not of this format or was not made from oldData.</summary>
    public static byte[] Apply(byte[] oldData, byte[] diff)
    {
        using var reader = new BinaryReader(new MemoryStream(diff));
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("not a diff of this format");

        long oldLength = reader.ReadInt64();
        byte[] oldHash = reader.ReadBytes(32);
        if (oldLength != oldData.Length || !SHA256.HashData(oldData).AsSpan().SequenceEqual(oldHash))
            throw new InvalidDataException("the diff does not fit the old file");

        long prefix = reader.ReadInt64();
        long suffix = reader.ReadInt64();
        long middleLength = reader.ReadInt64();
        byte[] middle = reader.ReadBytes((int)middleLength);
        if (middle.Length != middleLength || prefix + suffix > oldLength)
            throw new InvalidDataException("the diff is truncated");

        return [.. oldData.AsSpan(0, (int)prefix), .. middle, .. oldData.AsSpan((int)(oldLength - suffix))];
    }
}
