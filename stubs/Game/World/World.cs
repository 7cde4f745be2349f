// Stand-in for the game's world and run classes (the game is not available here): campfires, the map and
// its segments, the run, ascents, layer masks, achievements, screen shake, global events and sound effects.
// Plain fields; the host sets the singletons (each also takes itself as the instance when it wakes).
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Campfire : MonoBehaviourPun
{
    public enum FireState
    {
        Off,
        Lit,
        Spent
    }

    public FireState state = FireState.Off;
    public bool forceLit;

    public void Light()
    {
        Light_Rpc();
    }

    [PunRPC]
    public void Light_Rpc()
    {
        state = FireState.Lit;
    }
}

public enum Segment
{
    Shore,
    Forest,
    Snow,
    Volcano,
    Summit
}

public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Forest,
        Snow,
        Desert,
        Volcano,
        Summit
    }

    public BiomeType biomeType;
}

[Serializable]
public class MapSegment
{
    public Biome.BiomeType biome;
    public GameObject segmentParent;
    public Campfire segmentCampfire;
}

public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = new MapSegment[0];
    public int currentSegment;

    public static bool Exists => Instance != null;

    public static Segment CurrentSegmentNumber => Instance != null ? (Segment)Instance.currentSegment : Segment.Shore;

    public static Campfire CurrentCampfire => Instance != null ? Instance.CampfireOf(Instance.currentSegment) : null;

    public static Campfire PreviousCampfire => Instance != null ? Instance.CampfireOf(Instance.currentSegment - 1) : null;

    private Campfire CampfireOf(int index)
    {
        return index >= 0 && index < segments.Length && segments[index] != null ? segments[index].segmentCampfire : null;
    }

    public Biome.BiomeType GetCurrentBiome()
    {
        if (currentSegment >= 0 && currentSegment < segments.Length && segments[currentSegment] != null)
        {
            return segments[currentSegment].biome;
        }
        return Biome.BiomeType.Shore;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    public Guid RunId = Guid.NewGuid();

    private float runStartTime;

    public float TimeSinceRunStarted => Time.time - runStartTime;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        runStartTime = Time.time;
    }

    // A new run: a fresh id and the clock from zero.
    public void StartRun()
    {
        RunId = Guid.NewGuid();
        runStartTime = Time.time;
    }
}

public static class Ascents
{
    public static int currentAscent;
    public static float climbStaminaMultiplier = 1f;
    public static float fallDamageMultiplier = 1f;
    public static float etcDamageMultiplier = 1f;
    public static bool shouldRequireNadir;
}

public static class HelperFunctions
{
    // Layers of the stand-in world: 0 default ground, 6 terrain, 7 map, 8 props, 2 ignore-raycast.
    public enum LayerType
    {
        AllPhysical,
        TerrainMap,
        Terrain,
        Terrain_Prop,
        Map
    }

    public static int GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.AllPhysical:
                return ~(1 << 2);
            case LayerType.TerrainMap:
                return (1 << 0) | (1 << 6) | (1 << 7);
            case LayerType.Terrain:
                return (1 << 0) | (1 << 6);
            case LayerType.Terrain_Prop:
                return (1 << 0) | (1 << 6) | (1 << 8);
            case LayerType.Map:
                return 1 << 7;
            default:
                return 1 << 0;
        }
    }
}

public enum RUNBASEDVALUETYPE
{
    ItemsRopeSpooled,
    RopeDistanceClimbed,
    FriendsRevived
}

public class AchievementManager : Singleton<AchievementManager>
{
    private readonly Dictionary<RUNBASEDVALUETYPE, float> runBasedFloats = new Dictionary<RUNBASEDVALUETYPE, float>();
    private readonly Dictionary<RUNBASEDVALUETYPE, int> runBasedInts = new Dictionary<RUNBASEDVALUETYPE, int>();

    public void AddToRunBasedFloat(RUNBASEDVALUETYPE type, float amount)
    {
        runBasedFloats.TryGetValue(type, out float value);
        runBasedFloats[type] = value + amount;
    }

    public void AddToRunBasedInt(RUNBASEDVALUETYPE type, int amount)
    {
        runBasedInts.TryGetValue(type, out int value);
        runBasedInts[type] = value + amount;
    }
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;

    private int permanentItemsPlaced;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    private void IncrementPermanentItemsPlaced()
    {
        permanentItemsPlaced++;
    }
}

public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;

    private float shake;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    // Camera shake near a point: stronger the closer the local character is.
    public void AddPerlinShakeProximity(Vector3 position, float amount, float duration, float scale, float range)
    {
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        float distance = Vector3.Distance(local.Center, position);
        shake += amount * Mathf.Clamp01(1f - distance / Mathf.Max(0.01f, range));
    }
}

public static class GlobalEvents
{
    public static event Action<Item> OnItemThrown;

    public static void TriggerItemThrown(Item item)
    {
        OnItemThrown?.Invoke(item);
    }
}

public class MountainProgressHandler : MonoBehaviour
{
    public static MountainProgressHandler Instance;

    public float peakHeight = 1000f;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public bool IsAtPeak(Vector3 position) => position.y >= peakHeight;
}

// A sound effect asset: playing it makes no sound here.
[Serializable]
public class SFX_Instance
{
    public void Play(Vector3 pos = default)
    {
    }
}
