/*
 * Holds two integer coordinates in a struct with a fixed field order.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout keeps X before Y in memory when marshaled.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct GridPoint
{
    public int X;
    public int Y;
}
