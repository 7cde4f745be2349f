// Stand-in for the game's rescue hook (the game is not available here): an item that shoots a claw; hooked on a
// wall it pulls its holder there, hooked on a character it pulls that character to the holder, until it arrives,
// the time runs out or the holder lets go.
using Photon.Pun;
using UnityEngine;

public class RescueHook : MonoBehaviourPun
{
    public Transform claw;
    public SFX_Instance[] rescueShot = new SFX_Instance[0];
    public float maxWallHookTime = 2f;
    public float maxScoutHookTime = 2f;
    public float pullSpeed = 15f;

    private bool isPulling;
    private float pullTimeLeft;
    private Vector3 wallPoint;
    private Character pulledCharacter;

    private Character Holder
    {
        get
        {
            Item item = GetComponentInParent<Item>();
            return item != null && item.holderCharacter != null ? item.holderCharacter : GetComponentInParent<Character>();
        }
    }

    [PunRPC]
    public void RPCA_RescueWall(bool fail, Vector3 hitPoint)
    {
        if (fail)
        {
            return;
        }
        wallPoint = hitPoint;
        pulledCharacter = null;
        pullTimeLeft = maxWallHookTime;
        isPulling = true;
    }

    [PunRPC]
    public void RPCA_RescueCharacter(PhotonView characterView)
    {
        pulledCharacter = characterView != null ? characterView.GetComponent<Character>() : null;
        pullTimeLeft = maxScoutHookTime;
        isPulling = pulledCharacter != null;
    }

    [PunRPC]
    public void RPCA_LetGo()
    {
        isPulling = false;
        pulledCharacter = null;
    }

    private void Update()
    {
        if (!isPulling)
        {
            return;
        }
        pullTimeLeft -= Time.deltaTime;
        Character holder = Holder;
        Transform moving = pulledCharacter != null ? pulledCharacter.transform : (holder != null ? holder.transform : null);
        Vector3 goal = pulledCharacter != null ? (holder != null ? holder.transform.position : transform.position) : wallPoint;
        if (moving == null || pullTimeLeft <= 0f)
        {
            RPCA_LetGo();
            return;
        }
        moving.position = Vector3.MoveTowards(moving.position, goal, pullSpeed * Time.deltaTime);
        if (claw != null)
        {
            claw.position = pulledCharacter != null ? pulledCharacter.transform.position : wallPoint;
        }
        if (Vector3.Distance(moving.position, goal) < 1f)
        {
            RPCA_LetGo();
        }
    }
}
