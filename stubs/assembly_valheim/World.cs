// Plain stand-in for the host game's world, which cannot be had here: the world identity, the
// game and environment managers, zones with their global keys, terrain, water and other
// liquids, locations and wards.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;

    public World() { }

    public World(string name, string seedName, long uid)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        m_uid = uid;
    }
}

public class Game : MonoBehaviour
{
    public static float m_localDamgeTakenRate = 1f;
    public static float m_playerDamageRate = 1f;

    private static Game s_instance;

    /// <summary>Extra enemy damage per additional connected player.</summary>
    public float m_difficultyScaleEnemy = 0.04f;

    public static Game instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 position)
    {
        int others = ZNet.instance?.GetPeers().Count ?? 0;
        // The position is ignored in this stub: every connected peer raises the scale, whereas the
        // game counts only players within range of the position.
        return 1f + m_difficultyScaleEnemy * others;
    }
}

public class EnvSetup
{
    public string m_name = "";
}

/// <summary>Day length and the morning skip.</summary>
public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public long m_dayLengthSec = 1200;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private double m_skipToTime;
    private bool m_skipTime;

    public static EnvMan instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    /// <summary>Starts skipping to the next morning (a sixth into the next day).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance?.GetTimeSeconds() ?? 0.0;
        double dayStart = Math.Floor(now / m_dayLengthSec) * m_dayLengthSec;
        m_skipToTime = dayStart + m_dayLengthSec + m_dayLengthSec / 6.0;
        m_skipTime = true;
    }

    public bool IsTimeSkipping() => m_skipTime;

    /// <summary>Ends the skip at its target time (what the day cycle does when it gets there).</summary>
    public void FinishSkip()
    {
        if (!m_skipTime)
            return;
        m_skipTime = false;
        ZNet.instance?.SetNetTime(m_skipToTime);
    }
}

/// <summary>Zone grid coordinate.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);

    public override int GetHashCode() => x * 397 ^ y;

    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Zones, vegetation, ground height and the world's global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly uint m_index;

        public SectorIndex(uint index) => m_index = index;

        public bool Equals(SectorIndex other) => m_index == other.m_index;

        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);

        public override int GetHashCode() => (int)m_index;
    }

    [Serializable]
    public class ZoneVegetation
    {
        public GameObject m_prefab;
    }

    public const float c_ZoneSize = 64f;

    private static ZoneSystem s_instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private readonly List<string> m_globalKeys = new List<string>();

    public static ZoneSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        if (ZRoutedRpc.instance is { } routed)
        {
            routed.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
            routed.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(
        (int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize),
        (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    /// <summary>A zone is loaded while terrain covers it.</summary>
    public bool IsZoneLoaded(Vector3 point) => Heightmap.FindHeightmap(point) != null;

    public float GetGroundHeight(Vector3 point) =>
        Heightmap.FindHeightmap(point) is { } map && map.GetWorldHeight(point, out float height) ? height : 0f;

    public void SetGlobalKey(string name) => ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SetGlobalKey", name);

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetGlobalKey(long sender, string name)
    {
        if (!m_globalKeys.Contains(name))
            m_globalKeys.Add(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveGlobalKey(long sender, string name) => m_globalKeys.Remove(name);
}

/// <summary>A square terrain patch of (width + 1)^2 height samples, spaced m_scale apart, centred on its transform.</summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    private float[] m_heights;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    private float[] Heights => m_heights ??= new float[(m_width + 1) * (m_width + 1)];

    /// <summary>Height of sample (x, y) relative to the patch's transform.</summary>
    public float GetHeight(int x, int y) => Heights[y * (m_width + 1) + x];

    private bool ToLocal(Vector3 point, out float fx, out float fy)
    {
        Vector3 origin = transform.position;
        float half = m_width * m_scale / 2f;
        fx = (point.x - origin.x + half) / m_scale;
        fy = (point.z - origin.z + half) / m_scale;
        return fx >= 0f && fy >= 0f && fx <= m_width && fy <= m_width;
    }

    /// <summary>Bilinear world height under the point.</summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (!ToLocal(point, out float fx, out float fy))
            return false;
        int x = Math.Min((int)fx, m_width - 1);
        int y = Math.Min((int)fy, m_width - 1);
        float tx = fx - x;
        float ty = fy - y;
        float low = GetHeight(x, y) + (GetHeight(x + 1, y) - GetHeight(x, y)) * tx;
        float high = GetHeight(x, y + 1) + (GetHeight(x + 1, y + 1) - GetHeight(x, y + 1)) * tx;
        height = transform.position.y + low + (high - low) * ty;
        return true;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var map in s_heightmaps)
            if (map && map.ToLocal(point, out _, out _))
                return map;
        return null;
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

/// <summary>A flat water surface over a square area around the transform.</summary>
public class WaterVolume : MonoBehaviour
{
    internal static readonly List<WaterVolume> s_instances = new List<WaterVolume>();

    public float m_surfaceOffset;
    public float m_halfSize = 32f;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    internal bool Covers(Vector3 point)
    {
        Vector3 c = transform.position;
        return Math.Abs(point.x - c.x) <= m_halfSize && Math.Abs(point.z - c.z) <= m_halfSize;
    }

    /// <summary>
    /// The waveFactor argument is ignored in this stub, so the surface is flat at the transform
    /// height plus the offset; the game's water adds a wave height scaled by that factor.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y + m_surfaceOffset;
}

/// <summary>A non-water liquid (tar) surface over a square area around the transform.</summary>
public class LiquidSurface : MonoBehaviour
{
    internal static readonly List<LiquidSurface> s_instances = new List<LiquidSurface>();

    public LiquidType m_type = LiquidType.Tar;
    public float m_surfaceOffset;
    public float m_halfSize = 32f;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    internal bool Covers(Vector3 point)
    {
        Vector3 c = transform.position;
        return Math.Abs(point.x - c.x) <= m_halfSize && Math.Abs(point.z - c.z) <= m_halfSize;
    }

    public float GetSurface(Vector3 point) => transform.position.y + m_surfaceOffset;
}

/// <summary>Liquid level queries for floating things.</summary>
public class Floating : MonoBehaviour
{
    public const float NoLiquid = -10000f;

    /// <summary>Water level at the point; keeps the volume found for the next query.</summary>
    public static float GetWaterLevel(Vector3 point, ref WaterVolume previousAndOut)
    {
        if (previousAndOut != null && previousAndOut.Covers(point))
            return previousAndOut.GetWaterSurface(point);
        previousAndOut = null;
        foreach (var volume in WaterVolume.s_instances)
        {
            if (volume && volume.Covers(point))
            {
                previousAndOut = volume;
                return volume.GetWaterSurface(point);
            }
        }
        return NoLiquid;
    }

    /// <summary>Highest surface of the asked liquid at the point, or -10000 when there is none.</summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = NoLiquid;
        if (type == LiquidType.Water || type == LiquidType.All)
        {
            foreach (var volume in WaterVolume.s_instances)
                if (volume && volume.Covers(point))
                    level = Math.Max(level, volume.GetWaterSurface(point, waveFactor));
        }
        foreach (var surface in LiquidSurface.s_instances)
            if (surface && surface.Covers(point) && (type == LiquidType.All || type == surface.m_type))
                level = Math.Max(level, surface.GetSurface(point));
        return level;
    }
}

/// <summary>A placed location with an exterior radius.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (var location in s_allLocations)
        {
            if (!location)
                continue;
            Vector3 c = location.transform.position;
            float dx = point.x - c.x;
            float dz = point.z - c.z;
            if (dx * dx + dz * dz < location.m_exteriorRadius * location.m_exteriorRadius)
                return location;
        }
        return null;
    }
}

/// <summary>A ward: protects the area within its radius while enabled.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    private bool m_enabled;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Nothing in this stub ever sets m_enabled, so every ward reports disabled; the game's ward
    /// reads its enabled state from its networked object data.
    /// </summary>
    public bool IsEnabled() => m_enabled;

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 c = transform.position;
        float dx = point.x - c.x;
        float dz = point.z - c.z;
        float reach = m_radius + radius;
        return dx * dx + dz * dz < reach * reach;
    }
}

public class CinematicsManager : MonoBehaviour
{
    private static bool s_playing;

    public static bool IsPlaying() => s_playing;
}

/// <summary>Something the player steers (ship, cart).</summary>
public interface IDoodadController
{
}
