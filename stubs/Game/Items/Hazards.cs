// Stand-ins for the game's hazards (the game is not available here): things that knock a character over. Each one
// finds the character it touched and makes it fall through Character.RPCA_Fall, for its own number of seconds.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

internal static class HazardHelper
{
    public static Character CharacterOf(Component c) => c != null ? c.GetComponentInParent<Character>() : null;

    public static Character CharacterOfView(int viewID)
    {
        PhotonView view = PhotonView.Find(viewID);
        return view != null ? view.GetComponent<Character>() : null;
    }

    public static void KnockDown(Character character, float seconds)
    {
        if (character != null && character.data != null && !character.data.dead)
        {
            character.RPCA_Fall(seconds);
        }
    }
}

// An item that knocks over whom it hits hard enough.
public class Bonkable : MonoBehaviour
{
    private Item item;
    private bool thrown;
    private float minBonkVelocity = 10f;
    private float minBonkVelocityThrown = 5f;
    private bool decreaseMinVelocityIfRecentlyThrown = true;
    private float ragdollTime = 1f;
    private float bonkForce = 10f;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        float min = thrown && decreaseMinVelocityIfRecentlyThrown ? minBonkVelocityThrown : minBonkVelocity;
        if (collision.relativeVelocity.magnitude >= min && HazardHelper.CharacterOf(collision.collider) != null)
        {
            Bonk(collision);
        }
    }

    public void Bonk(Collision coll)
    {
        Character character = HazardHelper.CharacterOf(coll.collider);
        HazardHelper.KnockDown(character, ragdollTime);
        if (character != null)
        {
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.AddForce(-coll.relativeVelocity.normalized * bonkForce, ForceMode.Impulse);
            }
        }
        thrown = false;
    }
}

// A peel on the ground: who steps on it slips.
public class BananaPeel : MonoBehaviourPun
{
    private Item item;
    public float slipTime = 2f;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    private void OnTriggerEnter(Collider other)
    {
        Character character = HazardHelper.CharacterOf(other);
        if (character != null && character.photonView != null && (item == null || item.itemState == ItemState.Ground))
        {
            photonView.RPC("RPCA_TriggerBanana", RpcTarget.All, character.photonView.ViewID);
        }
    }

    [PunRPC]
    public void RPCA_TriggerBanana(int viewID)
    {
        HazardHelper.KnockDown(HazardHelper.CharacterOfView(viewID), slipTime);
    }
}

public class SlipperyJellyfish : MonoBehaviourPun
{
    public float slipTime = 2f;

    private void OnTriggerEnter(Collider other)
    {
        Character character = HazardHelper.CharacterOf(other);
        if (character != null && character.photonView != null)
        {
            Trigger(character.photonView.ViewID);
        }
    }

    public void Trigger(int targetID)
    {
        HazardHelper.KnockDown(HazardHelper.CharacterOfView(targetID), slipTime);
    }
}

// A rolling weed: a fast one knocks over whom it hits.
public class TumbleWeed : MonoBehaviour
{
    public float minKnockVelocity = 4f;
    public float ragdollTime = 1.5f;

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude >= minKnockVelocity)
        {
            HazardHelper.KnockDown(HazardHelper.CharacterOf(collision.collider), ragdollTime);
        }
    }
}

// A whirlwind that catches characters in its reach.
public class Tornado : MonoBehaviour
{
    public float captureRadius = 5f;
    public float captureTime = 3f;

    private void FixedUpdate()
    {
        foreach (Character character in Character.AllCharacters.ToArray())
        {
            if (character != null && character.data != null && !character.data.dead
                && Vector3.Distance(character.Center, transform.position) <= captureRadius)
            {
                CapturedCharacter(character);
            }
        }
    }

    private void CapturedCharacter(Character character)
    {
        HazardHelper.KnockDown(character, captureTime);
    }
}

// An explosion: every character in its range falls.
public class AOE : MonoBehaviour
{
    public float range = 5f;
    public float fallTime = 2f;

    public void Explode()
    {
        foreach (Character character in Character.AllCharacters.ToArray())
        {
            if (character != null && Vector3.Distance(character.Center, transform.position) <= range)
            {
                HazardHelper.KnockDown(character, fallTime);
            }
        }
    }
}

// A cannon that shoots a character up the mountain.
public class ScoutCannon : MonoBehaviourPun
{
    public float launchForce = 30f;
    public float fallTime = 3f;

    [PunRPC]
    public void RPCA_LaunchTarget(int targetID)
    {
        Character character = HazardHelper.CharacterOfView(targetID);
        if (character == null)
        {
            return;
        }
        HazardHelper.KnockDown(character, fallTime);
        Rigidbody body = character.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.AddForce(transform.forward * launchForce, ForceMode.VelocityChange);
        }
    }
}

// Water falling on a character pushes it off its feet.
public class WaterfallPusher : MonoBehaviour
{
    public float fallTime = 1f;

    private void OnTriggerEnter(Collider other)
    {
        HazardHelper.KnockDown(HazardHelper.CharacterOf(other), fallTime);
    }
}

public class WaterfallTrigger : MonoBehaviour
{
    public float fallTime = 1f;

    private void OnTriggerStay(Collider other)
    {
        HazardHelper.KnockDown(HazardHelper.CharacterOf(other), fallTime);
    }
}
