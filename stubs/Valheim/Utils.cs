// Stand-in for the game (Valheim): string hashing, prefab names, flat distances and grid positions.
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic across runs and machines (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>Drops "(Clone)" and whatever follows it.</summary>
    public static string GetPrefabName(string name)
    {
        int index = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return index >= 0 ? name.Substring(0, index) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}

[System.Serializable]
public struct Vector2i : System.IEquatable<Vector2i>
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
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}
