// Stand-in for the game's CharacterAfflictions (the game is not available here): status values held in a
// float array indexed by STATUSTYPE, with add/subtract/set bookkeeping, the timed afflictions list, the
// weight refresh and the thorns stuck in the character.
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Crab,
        Cursed,
        Drowsy,
        Weight,
        Hot,
        Thorns,
        Spores,
        Web,
        Arrow,
        Petrify,
        FlyTrap,
        Fire
    }

    private static readonly int StatusCount = Enum.GetValues(typeof(STATUSTYPE)).Length;

    public Character character;

    public bool willZombify;
    public bool isWebbed;
    public bool isStruggling;

    public List<ThornOnMe> physicalThorns = new List<ThornOnMe>();
    public List<Affliction> afflictionList = new List<Affliction>();

    public float hotReductionCooldown = 2f;
    public float hotReductionPerSecond = 0.025f;
    public float poisonReductionCooldown = 2f;
    public float poisonReductionPerSecond = 0.01f;
    public float drowsyReductionCooldown = 2f;
    public float drowsyReductionPerSecond = 0.01f;
    public float sporesReductionCooldown = 2f;
    public float sporesReductionPerSecond = 0.01f;

    private float[] currentStatuses = new float[StatusCount];
    private float[] currentIncrementalStatuses = new float[StatusCount];
    private float[] currentDecrementalStatuses = new float[StatusCount];
    private float[] lastAddedStatus = new float[StatusCount];
    private float[] lastAddedIncrementalStatus = new float[StatusCount];

    public float statusSum
    {
        get
        {
            float sum = 0f;
            for (int i = 0; i < currentStatuses.Length; i++)
            {
                sum += currentStatuses[i];
            }
            return sum;
        }
    }

    private void Awake()
    {
        if (character == null)
        {
            character = GetComponent<Character>();
        }
    }

    /// <summary>
    /// The reduction fields above are never read. So Hot, Poison, Drowsy and Spores never fade on
    /// their own in this stub, while in the game they drain at those rates after their cooldown.
    /// </summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            Affliction affliction = afflictionList[i];
            affliction.timeElapsed += dt;
            affliction.UpdateEffect(this, dt);
            if (affliction.totalTime > 0f && affliction.timeElapsed >= affliction.totalTime)
            {
                afflictionList.RemoveAt(i);
            }
        }
        for (int i = 0; i < currentIncrementalStatuses.Length; i++)
        {
            currentIncrementalStatuses[i] = Mathf.MoveTowards(currentIncrementalStatuses[i], 0f, dt * 0.1f);
            currentDecrementalStatuses[i] = Mathf.MoveTowards(currentDecrementalStatuses[i], 0f, dt * 0.1f);
        }
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public float GetIncrementalStatus(STATUSTYPE statusType) => currentIncrementalStatuses[(int)statusType];

    public float LastAddedStatus(STATUSTYPE statusType) => lastAddedStatus[(int)statusType];

    public float LastAddedIncrementalStatus(STATUSTYPE statusType) => lastAddedIncrementalStatus[(int)statusType];

    public float GetStatusCap(STATUSTYPE statusType) => 1f;

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        if (amount <= 0f)
        {
            return false;
        }
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Min(GetStatusCap(statusType), currentStatuses[i] + amount);
        currentIncrementalStatuses[i] += amount;
        lastAddedStatus[i] = Time.time;
        lastAddedIncrementalStatus[i] = Time.time;
        if (statusType == STATUSTYPE.Cold && character != null && character.data != null)
        {
            character.data.sinceAddedCold = 0f;
        }
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromScoutmaster = false, bool playSfx = true)
    {
        if (amount <= 0f)
        {
            return;
        }
        int i = (int)statusType;
        float before = currentStatuses[i];
        currentStatuses[i] = Mathf.Max(0f, before - amount);
        currentDecrementalStatuses[i] += before - currentStatuses[i];
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp(amount, 0f, GetStatusCap(statusType));
    }

    public void ClearAllStatus(bool excludeCurse = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            if (excludeCurse && i == (int)STATUSTYPE.Cursed)
            {
                continue;
            }
            currentStatuses[i] = 0f;
        }
    }

    public void AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (affliction == null)
        {
            return;
        }
        affliction.timeElapsed = 0f;
        afflictionList.Add(affliction);
        affliction.OnApplied(this);
    }

    public void RemoveAffliction(Affliction.AfflictionType afflictionType)
    {
        afflictionList.RemoveAll(a => a.GetAfflictionType() == afflictionType);
    }

    public void RemoveThorn(ThornOnMe thorn, bool fromRPC = false)
    {
        if (physicalThorns.Remove(thorn))
        {
            SubtractStatus(STATUSTYPE.Thorns, 0.025f, false, false);
        }
    }

    // The weight the character carries, as the Weight status.
    private void UpdateWeight()
    {
        float weight = 0f;
        if (character != null && character.data != null && character.data.currentItem != null)
        {
            weight += character.data.currentItem.CarryWeight * 0.025f;
        }
        SetStatus(STATUSTYPE.Weight, weight, true);
    }

    // Heat from standing in the sun.
    public void AddSunHeat(float amount)
    {
        AddStatus(STATUSTYPE.Hot, amount, false);
    }
}
