// Stand-in for the game (Valheim): string hashing, prefab names, flat distances and grid positions.
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs and machines (FNV-1a over the UTF-16 code units).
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

    // Drops "(Clone)" and whatever follows it.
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
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
}
