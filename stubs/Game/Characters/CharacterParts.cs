// Stand-in for the game's character parts (the game is not available here): movement, climbing, grabbing,
// animations, items, stats, customization, voice and heat emission. Plain fields; each method does the
// plain thing that its name says on the owning Character's data.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterMovement : MonoBehaviour
{
    public float maxGravity = -20f;
    // A fall keeps this share of its speed each physics step (light air drag: near 40 m/s at most),
    // and the gravity curve stays at full gravity (1) from the start of a fall.
    public float drag = 0.99f;
    public AnimationCurve jumpGravityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
    public float gravityCurveSpeed = 1f;
    public float balloonFloatMultiplier = 1f;

    private float fallDamageTime = 1.5f;
    private float fallDamageCap = 1f;
    private float fallDamageCapEndTime;

    // The character landed: a long enough fall ragdolls it for a moment.
    public void CheckFallDamage()
    {
        Character character = GetComponent<Character>();
        if (character == null || character.data == null)
        {
            return;
        }
        if (character.data.sinceGrounded > fallDamageTime)
        {
            character.Fall(Mathf.Min(2f, character.data.sinceGrounded - fallDamageTime));
        }
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeed = 1f;
    public float climbSpeedMod = 1f;
    public float maxStaminaUsage = 0.2f;

    public void CheckFallDamage()
    {
        Character character = GetComponent<Character>();
        if (character != null && character.refs.movement != null)
        {
            character.refs.movement.CheckFallDamage();
        }
    }

    // Lets go of the handle the character hangs on.
    public void CancelHandle(bool grabWall)
    {
        Character character = GetComponent<Character>();
        if (character == null || character.data == null)
        {
            return;
        }
        character.data.currentClimbHandle = null;
        character.data.isClimbing = grabWall;
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    public static bool TargetCanBeHelped(Character target, Vector3 fromPosition)
    {
        return target != null && target.data != null && !target.data.dead && target.data.isClimbingAnything;
    }

    // Holds onto a point of the world and is pulled towards it for this physics step
    // (the force as an acceleration: 1 unit = 0.05 m/s of pull speed).
    public void EnviroGrab(GameObject target, float force)
    {
        if (character == null || target == null)
        {
            return;
        }
        Vector3 position = character.transform.position;
        Vector3 toTarget = target.transform.position - character.Center;
        float step = Mathf.Min(toTarget.magnitude, force * 0.05f * Time.fixedDeltaTime);
        if (step > 0f)
        {
            character.transform.position = position + toTarget.normalized * step;
        }
        character.data.sinceGrounded = 0f;
    }

    // Throws the grabbed player: it lets go and the thrown one tumbles.
    public void Throw()
    {
        if (character == null || character.data == null)
        {
            return;
        }
        Character thrown = character.data.grabbedPlayer;
        character.data.grabbedPlayer = null;
        if (thrown != null)
        {
            thrown.Fall(1f);
        }
        character.refs.items?.ResetThrow();
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private Character character;
    private bool emoting;
    private float sinceEmoteStart = 999f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        sinceEmoteStart += Time.deltaTime;
        if (emoting && sinceEmoteStart > 2f)
        {
            emoting = false;
        }
    }

    public void PlayEmote(string emoteName)
    {
        RPCA_PlayRemove(emoteName);
    }

    [PunRPC]
    public void RPCA_PlayRemove(string emoteName)
    {
        emoting = true;
        sinceEmoteStart = 0f;
    }
}

public class CharacterItems : MonoBehaviour
{
    public float throwChargeTime;
    public float throwChargeLevel;
    public Optionable<byte> currentSelectedSlot;

    // Selects the inventory slot whose item goes in hand: the item held before leaves the hand, and a copy of
    // the slot's item with the slot's data is held in front of the character (None or an empty slot: empty hands).
    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        Character character = GetComponent<Character>();
        if (character == null || character.data == null)
        {
            return;
        }
        if (character.data.currentItem != null)
        {
            Destroy(character.data.currentItem.gameObject);
        }
        character.data.currentItem = null;
        ItemSlot slot = slotID.IsNone || character.player == null ? null : character.player.GetItemSlot(slotID.Value);
        if (slot == null || slot.IsEmpty())
        {
            return;
        }
        Item held = Instantiate(slot.prefab, character.transform);
        held.transform.localPosition = new Vector3(0.25f, 1.1f, 0.45f);
        held.data = slot.data;
        held.itemState = ItemState.Held;
        held.holderCharacter = character;
        held.SetKinematic(true);
        character.data.currentItem = held;
    }

    [PunRPC]
    public void OnPickupAccepted(byte slotID)
    {
        EquipSlot(Optionable<byte>.Some(slotID));
    }

    public void ResetThrow()
    {
        throwChargeTime = 0f;
        throwChargeLevel = 0f;
    }
}

public class CharacterStats : MonoBehaviour
{
    public static float unitsToMeters = 1f;

    public bool IsInitialized = true;

    // The altitude of the character's centre (its body, not its feet).
    public float heightInMeters => (TryGetComponent(out Character character) ? character.Center.y : transform.position.y) * unitsToMeters;
}

public class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor = Color.white;

    // Dresses a cutscene or stand-in body (its refs) like this character.
    public void SetCustomizationForRef(CustomizationRefs refs)
    {
        if (refs == null)
        {
            return;
        }
        refs.appliedColor = PlayerColor;
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    // The voice of a teammate, passed through the audio filter chain.
    private void OnAudioFilterRead(float[] data, int channels)
    {
    }
}

public class CharacterHeatEmission : MonoBehaviour
{
    public float rate = 1f;
    public float heatAmount = 0.05f;
}

public enum BodypartType
{
    Hip,
    Mid,
    Torso,
    Head,
    Arm_L,
    Elbow_L,
    Hand_L,
    Arm_R,
    Elbow_R,
    Hand_R,
    Leg_L,
    Knee_L,
    Foot_L,
    Leg_R,
    Knee_R,
    Foot_R
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

public class ClimbModifierSurface : MonoBehaviour
{
    public bool onlySlideDown;
    public float speedMultiplier = 1f;
    public float staminaUsageMultiplier = 1f;
}
