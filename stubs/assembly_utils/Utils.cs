// Plain stand-in for the host game's utility assembly, which cannot be had here: the grid cell
// type and the stable string hash that the plug-in reaches by reflection.
using System;

/// <summary>An integer grid cell (inventory slot).</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => x * 397 ^ y;

    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381;
            int b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1)
                    break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
