// Stand-in for the game's CharacterData (the game is not available here): the plain per-character state
// that the game's systems write and the project reads.
using UnityEngine;

public class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool zombified;
    public bool isSkeleton;
    public bool shouldPetrify;
    public bool isInFog;
    public bool isInWater;
    public bool hasParachute;
    public bool isGrounded = true;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isReaching;
    public bool usingEmoteWheel;
    public bool staticClimbCost;

    public float currentStamina = 1f;
    public float extraStamina;
    public float fallSeconds;
    public float lastPassedOut;
    public float sinceAddedCold = 10f;
    public float deathTimer;
    public float sinceGrounded;
    public float slippy;

    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 avarageVelocity;
    public Vector3 groundNormal = Vector3.up;
    public Vector3 groundPos;
    public Vector3 climbNormal;

    public Item currentItem;
    public ClimbHandle currentClimbHandle;
    public StickyItemComponent currentStickyItem;
    public ClimbModifierSurface climbMod;

    private bool isInvincible;
    internal Character grabbedPlayer;

    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;

    public float TotalStamina => currentStamina + extraStamina;
}
