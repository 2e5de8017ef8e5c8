// Stand-in for the obfuscator's runtime that the protected code calls. It is not ours and is not
// rebuilt: it decodes nothing.
using System.Collections.Generic;
using System.IO;

/// <summary>The stream step of the hidden-string table: hands the stream on unchanged.</summary>
public static class x
{
    public static Stream fw(Stream stream) => stream;
}

/// <summary>The hidden constants: no table is shipped, so every lookup throws.</summary>
public static class ConstantTable
{
    public static int bz(int id) => throw new KeyNotFoundException($"Hidden constant {id} is not available.");
}
