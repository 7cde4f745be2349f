// Stand-ins for the game's handles and stuck things (the game is not available here): a climb handle a character
// hangs on, an item that sticks to a character (a cactus, a bee...), and a thorn stuck in a character.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ClimbHandle : MonoBehaviourPun
{
    public string displayName = "Handle";

    public bool IsInteractible(Character interactor)
    {
        return true;
    }

    public string GetName()
    {
        return displayName;
    }

    // The character of that view lets go of this handle.
    [PunRPC]
    public void RPCA_UnHang(PhotonView characterView)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character != null && character.data != null && character.data.currentClimbHandle == this)
        {
            character.data.currentClimbHandle = null;
        }
    }
}

public class StickyItemComponent : MonoBehaviour
{
    public static List<StickyItemComponent> ALL_STUCK_ITEMS = new List<StickyItemComponent>();

    public Item item;
    public Character stuckToCharacter;

    private bool stuck;
    private Transform stuckToTransform;
    private int addWeightToStuckPlayer;
    private int addThornsToStuckPlayer;

    private void Awake()
    {
        if (item == null)
        {
            item = GetComponentInParent<Item>();
        }
    }

    private void OnDestroy()
    {
        ALL_STUCK_ITEMS.Remove(this);
    }

    // Sticks the item to the character's body at the given transform.
    public void Stick(Character character, Transform onTransform)
    {
        stuck = true;
        stuckToCharacter = character;
        stuckToTransform = onTransform;
        if (item != null)
        {
            item.SetKinematic(true);
        }
        if (character != null && character.data != null)
        {
            character.data.currentStickyItem = this;
        }
        if (!ALL_STUCK_ITEMS.Contains(this))
        {
            ALL_STUCK_ITEMS.Add(this);
        }
    }

    private void Unstick()
    {
        if (stuckToCharacter != null && stuckToCharacter.data != null && stuckToCharacter.data.currentStickyItem == this)
        {
            stuckToCharacter.data.currentStickyItem = null;
        }
        stuck = false;
        stuckToCharacter = null;
        stuckToTransform = null;
        ALL_STUCK_ITEMS.Remove(this);
        if (item != null)
        {
            item.SetKinematic(false);
        }
    }
}

public class ThornOnMe : MonoBehaviour
{
    public bool stuckIn;
    public bool popsOutAutomatically = true;
    public bool isArrow;

    // Seconds left until the thorn pops out on its own.
    private float popOutTime = 10f;

    private void Update()
    {
        if (!stuckIn || !popsOutAutomatically)
        {
            return;
        }
        popOutTime -= Time.deltaTime;
        if (popOutTime <= 0f)
        {
            stuckIn = false;
            Character character = GetComponentInParent<Character>();
            if (character != null && character.refs != null && character.refs.afflictions != null)
            {
                character.refs.afflictions.RemoveThorn(this);
            }
        }
    }
}
