// Stand-in for the game's world creatures and fixtures (the game is not available here): the tick that
// bites onto a character, the scoutmaster, supply luggage, checkpoint flags and hazard creatures. Plain
// fields and lists the objects join when they wake.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Bugfix : MonoBehaviourPun
{
    public static Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();

    // Bites onto a character.
    public void AttachTo(Character character)
    {
        if (character != null)
        {
            AllAttachedBugs[this] = character;
        }
    }

    [PunRPC]
    public void RPCA_Remove()
    {
        AllAttachedBugs.Remove(this);
        Object.Destroy(gameObject);
    }

    private void OnDestroy()
    {
        AllAttachedBugs.Remove(this);
    }
}

public class Scoutmaster : MonoBehaviour
{
    private static readonly List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();

    private void Awake()
    {
        AllScoutmasters.Add(this);
    }

    private void OnDestroy()
    {
        AllScoutmasters.Remove(this);
    }

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = AllScoutmasters.Count > 0 ? AllScoutmasters[0] : null;
        return scoutmaster != null;
    }
}

public class Luggage : MonoBehaviour
{
    public enum LuggageState
    {
        Closed,
        Opening,
        Open
    }

    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public string displayName = "Luggage";

    private LuggageState state = LuggageState.Closed;

    private void Awake()
    {
        ALL_LUGGAGE.Add(this);
    }

    private void OnDestroy()
    {
        ALL_LUGGAGE.Remove(this);
    }

    public void Open()
    {
        state = LuggageState.Open;
    }
}

// A placed checkpoint: a character bound to it comes back here.
public class CheckpointFlag : MonoBehaviour
{
    public Character boundCharacter;

    public void Initialize(Character character)
    {
        boundCharacter = character;
    }
}

public class Antlion : MonoBehaviour
{
}

public class MushroomZombie : MonoBehaviour
{
}

// A creature (a scorpion, a beetle) that walks, attacks and can be knocked over; it sleeps until woken.
public class Mob : MonoBehaviourPun
{
    public enum MobState
    {
        Walking,
        Attacking,
        RunningAway,
        Dead
    }

    public bool sleeping;
    public Transform visuals;

    private MobState _mobState;
    private float lastFell;
    private float startFlippingTick;
    private float fallTick;

    private MobState mobState
    {
        get => _mobState;
        set => _mobState = value;
    }

    // Asleep: its rigidbody rests and it does nothing; awake: it moves again.
    public void UpdateSleeping()
    {
        Rigidbody rig = GetComponentInParent<Rigidbody>();
        if (rig != null)
        {
            rig.isKinematic = sleeping;
        }
    }

    [PunRPC]
    public void RPC_SyncMobState(int state)
    {
        mobState = (MobState)state;
    }
}
