// Stand-ins for the game's item components (the game is not available here): flares, dynamite, lights, ropes and
// vines, constructables, fake items and the many items that the plug-in only tells apart by their component.
// Values are plain fields; the methods do what their names say on this side of the network.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// A part of an item that reads and writes the item's instance data.
public class ItemComponent : MonoBehaviourPun
{
    protected Item item;

    protected virtual void Awake()
    {
        item = GetComponentInParent<Item>();
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        return item != null ? item.GetData<T>(key) : new T();
    }
}

public class Flare : ItemComponent
{
    public Color flareColor = Color.red;

    public void LightFlare()
    {
        GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;
        GetData<ColorItemData>(DataEntryKey.Color).Value = flareColor;
    }

    // A flare lit at the peak calls the helicopter.
    [PunRPC]
    public void TriggerHelicopter()
    {
        if (PeakHandler.Instance != null)
        {
            PeakHandler.Instance.summonedHelicopter = true;
        }
    }
}

// Lit, its fuse burns down; then it explodes through the AOE beside it.
public class Dynamite : ItemComponent
{
    private ParticleSystem sparks;
    private float startingFuseTime = 4f;
    private float fuseTime;
    private bool lit;
    private bool _hasExploded;

    public void LightFlare()
    {
        if (lit || _hasExploded)
        {
            return;
        }
        lit = true;
        fuseTime = startingFuseTime;
        if (sparks == null)
        {
            sparks = GetComponentInChildren<ParticleSystem>(true);
        }
        if (sparks != null)
        {
            sparks.Play();
        }
    }

    private void Update()
    {
        if (!lit || _hasExploded)
        {
            return;
        }
        fuseTime -= Time.deltaTime;
        if (fuseTime > 0f)
        {
            return;
        }
        _hasExploded = true;
        if (sparks != null)
        {
            sparks.Stop();
        }
        AOE aoe = GetComponentInChildren<AOE>(true);
        if (aoe != null)
        {
            aoe.Explode();
        }
        if (item != null)
        {
            item.Consume();
        }
    }
}

public class Lantern : ItemComponent
{
    public Light lanternLight;
    public float lightIntensity = 1f;
    public AnimationCurve lightCurve;
    public float lightSpeed = 1f;
    public SFX_Instance lightSFX;
    public SFX_Instance snuffSFX;
    public float startingFuel = 90f;
}

public class Candle : ItemComponent
{
    public SFX_Instance lightSFX;
    public SFX_Instance snuffSFX;
    public float startingFuel = 90f;
}

public class ItemTorch : ItemComponent
{
}

// The sound an item makes when it is used.
public class ItemUseFeedback : MonoBehaviour
{
    public SFX_Instance sfxUsed;
}

public class MagicBugle : ItemComponent
{
    public float initialTootCost = 0.1f;
    public float totalTootTime = 10f;
    public float currentFuel = 10f;
}

public class BugleSFX : MonoBehaviour
{
}

// --- Ropes and vines ---

public class Rope : MonoBehaviourPun
{
    public static float MaxSegments = 40f;

    public bool antigrav;

    private readonly List<Transform> segments = new List<Transform>();
    private float segmentsWanted;

    public static float GetLengthInMeters(float segmentCount) => segmentCount * 0.25f;

    // How many segments the rope is to have; it grows to that many, one a frame.
    public float Segments
    {
        get => segmentsWanted;
        set => segmentsWanted = Mathf.Clamp(value, 0f, MaxSegments);
    }

    public int SegmentCount => segments.Count;

    public List<Transform> GetRopeSegments() => segments;

    private void Update()
    {
        if (segments.Count < Mathf.FloorToInt(segmentsWanted))
        {
            GameObject segment = new GameObject("RopeSegment");
            segment.transform.SetParent(transform, false);
            segment.transform.localPosition = Vector3.down * (0.25f * segments.Count);
            segments.Add(segment.transform);
        }
    }

    [PunRPC]
    public void AttachToAnchor_Rpc(PhotonView anchorView, float ropeLength)
    {
        if (anchorView != null)
        {
            transform.position = anchorView.transform.position;
        }
        Segments = ropeLength;
    }
}

public class RopeAnchor : MonoBehaviourPun
{
    public Transform anchorPoint;
    public bool Ghost;
}

// An anchor that spools out its own rope when placed.
public class RopeAnchorWithRope : MonoBehaviourPun
{
    public GameObject ropePrefab;
    public RopeAnchor anchor;
    public float ropeSegmentLength = 16f;
    public float spoolOutTime = 1f;
    public GameObject ropeInstance;
    public Rope rope;
}

public class RopeTier : MonoBehaviour
{
    public GameObject anchorPrefab;
}

public class RopeSpool : ItemComponent
{
    public float ropeStartFuel = 60f;
    public bool isAntiRope;
    public GameObject ropePrefab;
    public float minSegments = 2f;
}

public class RopeShooter : ItemComponent
{
    public float maxLength = 35f;
    public float length = 16f;
    public int startAmmo = 1;
    public GameObject ropeAnchorWithRopePref;
    public SFX_Instance[] emptySound = new SFX_Instance[0];
    public SFX_Instance[] shotSound = new SFX_Instance[0];
    public float screenshakeIntensity = 1f;
}

public class VineShooter : ItemComponent
{
    public float maxLength = 35f;
    public GameObject vinePrefab;
}

public class JungleVine : MonoBehaviourPun
{
    public float minDown = 1f;
    public float maxDown = 5f;

    private Vector3 from;
    private Vector3 to;
    private Vector3 mid;

    // Whether a vine hanging from start to end, sagging by down, touches nothing; mid is its lowest point.
    public static bool CheckVinePath(Vector3 from, Vector3 to, float hang, ref Vector3 mid, float radius)
    {
        mid = (from + to) * 0.5f + Vector3.down * hang;
        return !Physics.Linecast(from, mid) && !Physics.Linecast(mid, to);
    }

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        this.from = from;
        this.to = to;
        this.mid = mid;
        transform.position = from;
    }
}

public class ClimbingSpikeComponent : ItemComponent
{
    public GameObject hammeredVersionPrefab;
}

// --- Things that are built in the world ---

public class Constructable : ItemComponent
{
    public float maxConstructVerticalAngle = 45f;
    public GameObject constructedPrefab;
    public bool angleToNormal;

    [PunRPC]
    public void CreatePrefabRPC(Vector3 position, Quaternion rotation)
    {
        if (constructedPrefab != null)
        {
            Object.Instantiate(constructedPrefab, position, rotation);
        }
    }
}

public class CheckpointConstructable : Constructable
{
}

public class ScoutEffigy : Constructable
{
}

// --- Fake items (items in the world that become a real item when picked up) ---

public class FakeItem : MonoBehaviour
{
    public Item realItemPrefab;
    public bool pickedUp;
    public int index;
    public string itemName = "";

    public void PickUpVisibly()
    {
        pickedUp = true;
        gameObject.SetActive(false);
    }
}

public class FakeItemSticky : FakeItem
{
}

public class FakeItemManager : MonoBehaviourPun
{
    public static FakeItemManager Instance;

    private List<FakeItem> allFakeItems = new List<FakeItem>();

    private void Awake()
    {
        Instance = this;
        allFakeItems.AddRange(FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        for (int i = 0; i < allFakeItems.Count; i++)
        {
            allFakeItems[i].index = i;
        }
    }

    public bool TryGetFakeItem(int index, out FakeItem fakeItem)
    {
        fakeItem = index >= 0 && index < allFakeItems.Count ? allFakeItems[index] : null;
        return fakeItem != null;
    }

    [PunRPC]
    public void RPC_FakeItemPickupSuccess(int index)
    {
        if (TryGetFakeItem(index, out FakeItem fakeItem))
        {
            fakeItem.PickUpVisibly();
        }
    }
}

// --- Items the plug-in tells apart by their component ---

public class Breakable : ItemComponent
{
    private bool breakOnCollision = true;
    private bool ragdollCharacterOnBreak;
    private float minBreakVelocity = 8f;
    private bool alreadyBroke;

    private void OnCollisionEnter(Collision collision)
    {
        if (!breakOnCollision || alreadyBroke || collision.relativeVelocity.magnitude < minBreakVelocity)
        {
            return;
        }
        alreadyBroke = true;
        if (ragdollCharacterOnBreak)
        {
            HazardHelper.KnockDown(HazardHelper.CharacterOf(collision.collider), 1f);
        }
        if (item != null)
        {
            item.Consume();
        }
    }
}

public class Beehive : ItemComponent
{
    public static List<Beehive> ALL_BEEHIVES = new List<Beehive>();

    private GameObject currentBees;

    protected override void Awake()
    {
        base.Awake();
        ALL_BEEHIVES.Add(this);
    }

    private void OnDestroy()
    {
        ALL_BEEHIVES.Remove(this);
    }
}

public class ShelfShroom : ItemComponent
{
    public bool stickToNormal = true;
    public float minBreakVelocity = 8f;
}

public class Parasol : ItemComponent
{
}

public class BingBongShieldWhileHolding : ItemComponent
{
}

public class Balloon : ItemComponent
{
}

public class Glider : ItemComponent
{
}

public class Rocketpack : ItemComponent
{
}

public class MagicBean : ItemComponent
{
}

public class Mandrake : ItemComponent
{
}

public class Scorpion : ItemComponent
{
}

public class StickyCactus : ItemComponent
{
}

public class CactusBall : ItemComponent
{
}

public class Snowball : ItemComponent
{
}

public class Frisbee : ItemComponent
{
}

public class Basketball : ItemComponent
{
}

public class CursedSkullVFX : MonoBehaviour
{
}

namespace Peak
{
    public class AmuletBase : ItemComponent
    {
        public bool startActive;
        public bool oneWayUse;
        public SFX_Instance activateSFX;
        public SFX_Instance deactivateSFX;
    }

    public class ParachuteItem : ItemComponent
    {
    }

    public class GhostBall : ItemComponent
    {
    }

    // Throwing the item fast enough warps its thrower.
    public class WarpOnThrow : ItemComponent
    {
        public float minVelocity = 6f;
    }

    // Something more that happens to the feeder when an item is fed to a friend.
    public interface IExtraFeedBehavior
    {
        void FeederAction(Character feeder, Character receiver);
    }

    public class RitualDaggerFeedBehavior : ItemComponent, IExtraFeedBehavior
    {
        public void FeederAction(Character feeder, Character receiver)
        {
        }
    }
}
