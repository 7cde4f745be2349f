// Stand-in for the game's classes in the Peak namespace that belong to the world (the game is not available
// here): the kill plane, the quicksave, the fog-safe zones and their manager, the final-cutscene trigger and
// the status fields. Plain fields; each method does the plain thing that its name says.
using System.Collections.Generic;
using UnityEngine;

namespace Peak
{
    public class KillPlane : MonoBehaviour
    {
        // A character touching the plane dies.
        private void OnCollisionStay(Collision collision)
        {
            Character character = collision != null && collision.collider != null
                ? collision.collider.GetComponentInParent<Character>()
                : null;
            if (character != null && character.data != null && !character.data.dead)
            {
                character.DieInstantly();
            }
        }
    }

    // The save keeps the run's id in the game's persistent data folder; loading it resumes that run.
    public class Quicksave : MonoBehaviour
    {
        public static Quicksave Instance;

        public bool hasSave;

        private static string SavePath => System.IO.Path.Combine(Application.persistentDataPath, "Quicksave.sav");

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            hasSave = System.IO.File.Exists(SavePath);
        }

        public void SaveNow()
        {
            if (RunManager.Instance != null)
            {
                System.IO.File.WriteAllText(SavePath, RunManager.Instance.RunId.ToString());
            }
            hasSave = true;
        }

        // A run starts, from the quicksave when there is one.
        public void FinalizeRunSetup()
        {
            if (hasSave && RunManager.Instance != null && System.IO.File.Exists(SavePath)
                && System.Guid.TryParse(System.IO.File.ReadAllText(SavePath), out System.Guid runId))
            {
                RunManager.Instance.RunId = runId;
            }
        }

        public void DestroySaveData()
        {
            System.IO.File.Delete(SavePath);
            hasSave = false;
        }
    }

    public class GloomSafeZone : MonoBehaviour
    {
        public float statusProtectionRadius = 5f;
        public float visualRadius = 5f;
        public float falloff = 4f;
        public bool isCandle;
        public bool isLit = true;
    }

    public class FogSafeZoneManager : MonoBehaviour
    {
        public static FogSafeZoneManager instance;

        public List<GloomSafeZone> fogSafeZonesArray = new List<GloomSafeZone>();

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }
    }

    public class FinalCutsceneTrigger : MonoBehaviour
    {
    }

    // A field that changes a status of every character inside it, per second.
    public class StatusFieldBase : MonoBehaviour
    {
        [System.Serializable]
        public class StatusFieldStatus
        {
            public CharacterAfflictions.STATUSTYPE statusType;
            public float statusAmountPerSecond;
        }

        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmountPerSecond;
        public List<StatusFieldStatus> additionalStatuses = new List<StatusFieldStatus>();

        protected virtual bool Contains(Character character) => false;

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.refs.afflictions == null || !Contains(character))
                {
                    continue;
                }
                Apply(character.refs.afflictions, statusType, statusAmountPerSecond * dt);
                foreach (StatusFieldStatus extra in additionalStatuses)
                {
                    if (extra != null)
                    {
                        Apply(character.refs.afflictions, extra.statusType, extra.statusAmountPerSecond * dt);
                    }
                }
            }
        }

        internal static void Apply(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (amount > 0f)
            {
                afflictions.AddStatus(type, amount);
            }
            else if (amount < 0f)
            {
                afflictions.SubtractStatus(type, -amount, false, false);
            }
        }
    }
}

// The round status field: a radius around its transform, scaled with it when respectScale is set.
public class StatusField : Peak.StatusFieldBase
{
    public float radius = 3f;
    public bool respectScale;

    protected override bool Contains(Character character)
    {
        float r = respectScale ? radius * transform.lossyScale.x : radius;
        return Vector3.Distance(character.Center, transform.position) <= r;
    }
}

// A source (a lantern, a fire) that changes one status of characters near it, per second; full strength
// inside radius, fading to nothing over outerFade.
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
    public float radius = 3f;
    public float outerFade = 1f;

    private void Update()
    {
        float dt = Time.deltaTime;
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.refs.afflictions == null)
            {
                continue;
            }
            float distance = Vector3.Distance(character.Center, transform.position);
            float strength = distance <= radius ? 1f : 1f - Mathf.Clamp01((distance - radius) / Mathf.Max(0.01f, outerFade));
            if (strength > 0f)
            {
                Peak.StatusFieldBase.Apply(character.refs.afflictions, statusType, amount * strength * dt);
            }
        }
    }
}
