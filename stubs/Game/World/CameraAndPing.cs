// Stand-in for the game's main camera and ping classes (the game is not available here): the camera rig
// that follows the local character's head after everything moved, and the point pinger that places a ping.
using Photon.Pun;
using UnityEngine;

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }
}

public class MainCameraMovement : MonoBehaviour
{
    public static MainCameraMovement Instance;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    // First-person view: the camera sits at the local character's head and looks where it looks.
    private void LateUpdate()
    {
        Character local = Character.localCharacter;
        if (local == null || local.data == null)
        {
            return;
        }
        transform.position = local.Head;
        if (local.data.lookDirection.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(local.data.lookDirection);
        }
    }
}

public class PointPinger : MonoBehaviourPun
{
    public Character character;
    public GameObject pointPrefab;
    public float pingLifetime = 2f;

    private void Awake()
    {
        if (character == null)
        {
            character = GetComponentInParent<Character>();
        }
    }

    // A ping landed: it shows at the point for a moment.
    [PunRPC]
    public void ReceivePoint_Rpc(Vector3 point, Vector3 hitNormal)
    {
        if (pointPrefab == null)
        {
            return;
        }
        GameObject ping = Object.Instantiate(pointPrefab, point, Quaternion.LookRotation(hitNormal.sqrMagnitude > 0.0001f ? hitNormal : Vector3.up));
        Object.Destroy(ping, pingLifetime);
    }
}

public class PointPing : MonoBehaviour
{
    public MeshRenderer renderer;
    public SpriteRenderer ringRenderer;
    public SFX_Instance pingSound;
    public Vector2 minMaxScale = new Vector2(0.5f, 2f);
    public float sizeOfFrustum = 0.05f;
}
