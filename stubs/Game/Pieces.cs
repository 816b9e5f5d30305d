// Stand-in for the game's object components the mod reads (destructibles, pieces, items,
// containers, inventories and the like), the item database and the game's small utilities. Only
// the members the mod and the stand-in world call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
    public float m_ttl;
}

public class TreeBase : MonoBehaviour { public GameObject m_stubPrefab; }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class RandomFlyingBird : MonoBehaviour { }
public class StaticPhysics : MonoBehaviour { }
public class Floating : MonoBehaviour { }
public class FloatingTerrain : MonoBehaviour { }
public class Character : MonoBehaviour { }
public class SnapToGround : MonoBehaviour { public float m_offset; }

public class Container : MonoBehaviour { }

public class PickableItem : MonoBehaviour
{
    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
        public int m_stackMin, m_stackMax;
    }

    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = Array.Empty<RandomItem>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public string m_name = "";
        public int m_stack = 1;
        public int m_quality = 1;
        /// <summary>True once the item has been in a player's hands.</summary>
        public bool m_pickedUp;
        public Vector2i m_gridPos;
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// A dropped item's bytes: a version byte (109), the stack, quality, variant and world level,
    /// then a byte of flags whose lowest bit says the item was picked up.
    /// </summary>
    public static byte[] Save(ItemData item)
    {
        using var bytes = new MemoryStream();
        using (var w = new BinaryWriter(bytes))
        {
            w.Write((byte)109);
            w.Write(item.m_stack);
            w.Write((byte)item.m_quality);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((byte)(item.m_pickedUp ? 1 : 0));
            w.Write(item.m_name);
        }
        return bytes.ToArray();
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public string m_name;
    private readonly int width, height;

    public Inventory(string name, Sprite background, int w, int h) { m_name = name; width = w; height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => items;

    /// <summary>Into the first free cell; false when the inventory is full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (!items.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    item.m_gridPos = new Vector2i(x, y);
                    items.Add(item);
                    return true;
                }
        return false;
    }

    public void Save(ZPackage package)
    {
        package.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            package.Write(item.m_name);
            package.Write(item.m_stack);
            package.Write(item.m_quality);
            package.Write(item.m_gridPos.x);
            package.Write(item.m_gridPos.y);
            package.Write(item.m_pickedUp);
        }
    }

    /// <summary>Reads what Save wrote; data that ends early throws.</summary>
    public void Load(ZPackage package)
    {
        items.Clear();
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
            items.Add(new ItemDrop.ItemData
            {
                m_name = package.ReadString(),
                m_stack = package.ReadInt(),
                m_quality = package.ReadInt(),
                m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt()),
                m_pickedUp = package.ReadBool(),
            });
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    private void Awake() => instance = this;
    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();
}

public static class Utils
{
    public static bool CloseToZero(Vector3 v, float epsilon = 0.001f) =>
        Math.Abs(v.x) < epsilon && Math.Abs(v.y) < epsilon && Math.Abs(v.z) < epsilon;

    /// <summary>The name without what the engine adds to a copy.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    /// <summary>Components of enabled behaviours on active objects, the root and everything under it.</summary>
    public static T[] GetEnabledComponentsInChildren<T>(GameObject root) where T : Component =>
        root.GetComponentsInChildren<T>(false).Where(c => !(c is Behaviour b) || b.enabled).ToArray();
}

public static class DUtils
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    public static float SmoothStep(float from, float to, float t)
    {
        t = Mathf.Clamp((t - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
