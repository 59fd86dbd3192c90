// Plain stand-in for the host game's world components, which cannot be had here: growing plants
// and animals, containers and stands, tombstones, weak spots, and the marker components the
// plug-in only tests for (ships, building pieces, location parts, spawners).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A planted crop; its age runs on network time from when it was planted.</summary>
public class Plant : MonoBehaviour
{
    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    private ZNetView m_nview;

    private ZDO Data => (m_nview ??= GetComponent<ZNetView>()) is { } view && view.IsValid() ? view.GetZDO() : null;

    /// <summary>Seconds since planting; the first owner call stamps the planting time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double TimeSincePlanted()
    {
        var zdo = Data;
        if (zdo == null)
            return 0.0;
        double now = ZNet.instance?.GetTimeSeconds() ?? 0.0;
        long planted = zdo.GetLong(s_plantTime, long.MinValue);
        if (planted == long.MinValue)
        {
            if (zdo.IsOwner())
                zdo.Set(s_plantTime, TimeSpan.FromSeconds(now).Ticks);
            return 0.0;
        }
        return now - TimeSpan.FromTicks(planted).TotalSeconds;
    }

    /// <summary>This plant's grow time, between the minimum and maximum, fixed per object.</summary>
    public float GetGrowTime()
    {
        var zdo = Data;
        double t = zdo == null ? 0.0 : new System.Random(zdo.m_uid.GetHashCode()).NextDouble();
        return m_growTime + (m_growTimeMax - m_growTime) * (float)t;
    }
}

/// <summary>A young animal that grows up once old enough.</summary>
public class Growup : MonoBehaviour
{
    private static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    private static readonly int s_grown = "grownUp".GetStableHashCode();

    public float m_growTime = 60f;
    private ZNetView m_nview;

    private ZDO Data => (m_nview ??= GetComponent<ZNetView>()) is { } view && view.IsValid() ? view.GetZDO() : null;

    private double TimeSinceSpawned()
    {
        var zdo = Data;
        double now = ZNet.instance?.GetTimeSeconds() ?? 0.0;
        long spawned = zdo.GetLong(s_spawnTime, long.MinValue);
        if (spawned == long.MinValue)
        {
            zdo.Set(s_spawnTime, TimeSpan.FromSeconds(now).Ticks);
            return 0.0;
        }
        return now - TimeSpan.FromTicks(spawned).TotalSeconds;
    }

    /// <summary>The owner marks the animal grown once its age passes the grow time (one read of m_growTime).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        var zdo = Data;
        if (zdo == null || !zdo.IsOwner() || zdo.GetBool(s_grown))
            return;
        if (TimeSinceSpawned() > m_growTime)
            zdo.Set(s_grown, true);
    }
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory;
    private ZNetView m_nview;

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => (m_nview ??= GetComponent<ZNetView>()) is { } view && view.IsOwner();
}

/// <summary>A stand showing one item, named in its object data.</summary>
public class ItemStand : MonoBehaviour
{
    private static readonly int s_item = "item".GetStableHashCode();

    public ZNetView m_nview;
    public GameObject m_visualItem;

    private void Awake() => m_nview ??= GetComponent<ZNetView>();

    public bool HaveAttachment() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(s_item) != "";
}

/// <summary>An armour stand with item slots, each named in its object data.</summary>
public class ArmorStand : MonoBehaviour
{
    public static int[] s_itemKeyHashes = CreateKeys(10);

    public ZNetView m_nview;

    private static int[] CreateKeys(int count)
    {
        var keys = new int[count];
        for (int i = 0; i < count; i++)
            keys[i] = (i + "_item").GetStableHashCode();
        return keys;
    }

    private void Awake() => m_nview ??= GetComponent<ZNetView>();

    public bool HaveAttachment(int index) =>
        m_nview && m_nview.IsValid() && index >= 0 && index < s_itemKeyHashes.Length &&
        m_nview.GetZDO().GetString(s_itemKeyHashes[index]) != "";
}

public class BossStone : MonoBehaviour
{
    public GameObject m_activeEffect;
}

/// <summary>A dead player's tombstone; Setup records its owner in the object data.</summary>
public class TombStone : MonoBehaviour
{
    private static readonly int s_ownerName = "ownerName".GetStableHashCode();
    private static readonly int s_owner = "owner".GetStableHashCode();

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        var view = m_nview ??= GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
            return;
        view.GetZDO().Set(s_ownerName, ownerName);
        view.GetZDO().Set(s_owner, ownerUID);
    }
}

public class WeakSpot : MonoBehaviour
{
    public Collider m_collider;
}

public class SnapToGround : MonoBehaviour
{
    public float m_offset;
}

// Components the plug-in only tests for.
public class Ship : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class Door : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }
public class Room : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class RuneStone : MonoBehaviour { }
public class Vegvisir : MonoBehaviour { }
public class OfferingBowl : MonoBehaviour { }
public class Teleport : MonoBehaviour { }
public class TeleportWorldTrigger : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class SpawnPrefab : MonoBehaviour { }
public class TriggerSpawner : MonoBehaviour { }
public class LootSpawner : MonoBehaviour { }
public class ImpactEffect : MonoBehaviour { }
public class LodFadeInOut : MonoBehaviour { }
