// Stand-in for the game's Character (the game is not available here): the player body with its parts,
// its data and the state changes the game's RPCs make (fall, pass out, die, revive, warp). Plain fields;
// the host sets the statics (localCharacter, AllCharacters) or lets Awake register the character.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public static bool localCharacterExists => localCharacter != null;

    public CharacterData data;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();
    public Player player;
    public PlayerGhost Ghost;

    public string characterName = "Scout";
    public bool isBot;
    public bool isScoutmaster;
    public bool inAirport;
    public bool infiniteStam;

    private bool stuck;

    private Vector3 lastPosition;

    // The local client's character: the one its PhotonView belongs to, or the host's localCharacter.
    public bool IsLocal => photonView != null ? photonView.IsMine : this == localCharacter;

    public bool IsGhost => Ghost != null;

    public Vector3 Center => transform.position + Vector3.up * 1f;

    public Vector3 Head => transform.position + Vector3.up * 1.6f;

    public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterItems items;
        public CharacterCustomization customization;
        public CharacterStats stats;
        public CharacterMovement movement;
        public CharacterClimbing climbing;
        public CharacterGrabbing grabbing;
        public CharacterAnimations animations;
        public Animator animator;
        public PhotonView view;
        public SkinnedMeshRenderer mainRenderer;
    }

    public class CharacterInput
    {
        public bool pauseWasPressed;
        public bool jumpWasPressed;
    }

    private void Awake()
    {
        data = Need<CharacterData>();
        refs.afflictions = Need<CharacterAfflictions>();
        refs.afflictions.character = this;
        refs.items = Need<CharacterItems>();
        refs.customization = Need<CharacterCustomization>();
        refs.stats = Need<CharacterStats>();
        refs.movement = Need<CharacterMovement>();
        refs.climbing = Need<CharacterClimbing>();
        refs.grabbing = Need<CharacterGrabbing>();
        refs.animations = Need<CharacterAnimations>();
        refs.animator = GetComponentInChildren<Animator>(true);
        refs.view = photonView;
        refs.mainRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (player == null)
        {
            player = GetComponent<Player>();
        }
        if (!AllCharacters.Contains(this))
        {
            AllCharacters.Add(this);
        }
        lastPosition = transform.position;
    }

    private void Start()
    {
        if (refs.view == null)
        {
            refs.view = photonView;
        }
    }

    private T Need<T>() where T : Component
    {
        T part = GetComponent<T>();
        return part != null ? part : gameObject.AddComponent<T>();
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this)
        {
            localCharacter = null;
        }
    }

    // The local player's buttons of this frame.
    private void Update()
    {
        if (this != localCharacter)
        {
            return;
        }
        input.pauseWasPressed = Input.GetKeyDown(KeyCode.Escape);
        input.jumpWasPressed = Input.GetKeyDown(KeyCode.Space);
    }

    private void FixedUpdate()
    {
        UpdateVariablesFixed();
    }

    // Per physics step: the velocity average follows the motion, ragdoll time runs down (then the
    // character stands again), stamina regenerates, the grounded timer moves.
    private void UpdateVariablesFixed()
    {
        float dt = Time.fixedDeltaTime;
        if (data == null || dt <= 0f)
        {
            return;
        }
        Vector3 position = transform.position;
        data.avarageVelocity = Vector3.Lerp(data.avarageVelocity, (position - lastPosition) / dt, 0.2f);
        lastPosition = position;
        if (data.fallSeconds > 0f)
        {
            data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt);
            // The ragdoll time is over: the character gets up where it lies.
            data.isGrounded |= data.fallSeconds <= 0f;
        }
        // A character that hangs on a wall, rope or vine is off the ground.
        if (data.isClimbingAnything)
        {
            data.isGrounded = false;
        }
        if (data.isGrounded)
        {
            data.sinceGrounded = 0f;
        }
        else
        {
            data.sinceGrounded += dt;
        }
        if (CanRegenStamina())
        {
            AddStamina(0.2f * dt);
        }
        // Passed out, the death timer runs: over 10 s when nothing temporary is left to wake from and
        // nobody is up, else over 60 s; at its end the character dies.
        if (data.passedOut && !data.dead)
        {
            bool fatal = !HasMeaningfulTempStatuses() && NobodyIsAlive();
            data.deathTimer = Mathf.Min(1f, data.deathTimer + dt / (fatal ? 10f : 60f));
            if (data.deathTimer >= 1f)
            {
                DieInstantly();
            }
        }
    }

    private bool CanRegenStamina()
    {
        return data != null && !data.dead && !data.passedOut && !data.fullyPassedOut && data.isGrounded && data.fallSeconds <= 0f;
    }

    private bool HasMeaningfulTempStatuses()
    {
        if (refs.afflictions == null)
        {
            return false;
        }
        // The statuses that wear off on their own (cold only out of the fog).
        CharacterAfflictions a = refs.afflictions;
        float sum = a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy)
            + a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot)
            + a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison)
            + a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Thorns)
            + (data != null && data.isInFog ? 0f : a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
        return sum > 0.01f;
    }

    private bool NobodyIsAlive()
    {
        foreach (Character character in AllCharacters)
        {
            if (character != null && character.data != null && !character.data.dead && !character.data.fullyPassedOut)
            {
                return false;
            }
        }
        return true;
    }

    public float GetMaxStamina()
    {
        float sum = refs.afflictions != null ? refs.afflictions.statusSum : 0f;
        return Mathf.Max(0f, 1f - sum);
    }

    public void AddStamina(float add)
    {
        data.currentStamina = Mathf.Clamp(data.currentStamina + add, 0f, GetMaxStamina());
    }

    public bool IsStuck() => stuck;

    public void SetStuck(bool value) => stuck = value;

    private void UnStick()
    {
        stuck = false;
    }

    public Bodypart GetBodypart(BodypartType part)
    {
        foreach (Bodypart bodypart in GetComponentsInChildren<Bodypart>(true))
        {
            if (bodypart.partType == part)
            {
                return bodypart;
            }
        }
        return null;
    }

    // The character eats the given item: its actions run on this character.
    public void FeedItem(Item item)
    {
        if (item == null)
        {
            return;
        }
        data.currentItem = item;
    }

    public void Fall(float seconds, float screenShake = 0f)
    {
        RPCA_Fall(seconds);
    }

    [PunRPC]
    public void RPCA_Fall(float seconds)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.isGrounded = false;
    }

    [PunRPC]
    public void RPCA_PassOut()
    {
        data.passedOut = true;
        data.lastPassedOut = Time.time;
    }

    public void PassOutInstantly()
    {
        RPCA_PassOut();
        data.fullyPassedOut = true;
    }

    public void DieInstantly()
    {
        data.dead = true;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.deathTimer = 1f;
    }

    public void StartPassedOutOnTheBeach()
    {
        data.passedOut = true;
        data.lastPassedOut = Time.time;
        data.fallSeconds = Mathf.Max(data.fallSeconds, 3f);
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentToRevive)
    {
        transform.position = position;
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.deathTimer = 0f;
        data.fallSeconds = 0f;
        Ghost = null;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        lastPosition = position;
        data.avarageVelocity = Vector3.zero;
    }

    [PunRPC]
    public void RPCA_Unstick()
    {
        UnStick();
    }

    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        if (data.currentItem != null)
        {
            Object.Destroy(data.currentItem.gameObject);
        }
        data.currentItem = null;
    }
}
