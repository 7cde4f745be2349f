// Stand-in for the game's item physics sync (the game is not available here): the owner of an item sends its
// rigidbody state; other clients keep the last package they received and steer the item towards it.
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public struct ItemPhysicsSyncData
{
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 linearVelocity;
    public Vector3 angularVelocity;
}

// A view's value sent as a package; the last one received is RemoteValue.
public class PhotonBinaryStreamSerializer<T> : MonoBehaviour
{
    protected Optionable<T> RemoteValue;
    protected float sinceLastPackage;

    // A package from the owner arrives.
    public void HostReceivePackage(T value)
    {
        RemoteValue = Optionable<T>.Some(value);
        sinceLastPackage = 0f;
    }

    internal void ResetRemoteValue()
    {
        RemoteValue = Optionable<T>.None;
        sinceLastPackage = 0f;
    }
}

public class ItemPhysicsSyncer : PhotonBinaryStreamSerializer<ItemPhysicsSyncData>
{
    private bool shouldSync = true;
    private Item m_item;
    private PhotonView m_photonView;
    private Optionable<Vector3> m_lastPos;
    private double timeBetweenPackages = 0.1;
    private int forceSyncFrames;

    private void Awake()
    {
        m_item = GetComponent<Item>();
        m_photonView = GetComponent<PhotonView>();
    }

    // Sends every frame for that many frames, whatever the item does.
    public void ForceSyncForFrames(int frames)
    {
        forceSyncFrames = Mathf.Max(forceSyncFrames, frames);
    }

    private void FixedUpdate()
    {
        if (m_item == null || m_item.rig == null)
        {
            return;
        }
        sinceLastPackage += Time.fixedDeltaTime;
        if (forceSyncFrames > 0)
        {
            forceSyncFrames--;
        }
        if (!shouldSync || m_photonView == null || m_photonView.IsMine || RemoteValue.IsNone)
        {
            m_lastPos = Optionable<Vector3>.Some(m_item.rig.position);
            return;
        }
        ItemPhysicsSyncData data = RemoteValue.Value;
        Rigidbody rig = m_item.rig;
        float t = Mathf.Clamp01(sinceLastPackage / (float)timeBetweenPackages);
        rig.MovePosition(Vector3.Lerp(rig.position, data.position + data.linearVelocity * sinceLastPackage, t));
        rig.MoveRotation(Quaternion.Slerp(rig.rotation, data.rotation, t));
        rig.linearVelocity = data.linearVelocity;
        rig.angularVelocity = data.angularVelocity;
        m_lastPos = Optionable<Vector3>.Some(rig.position);
    }
}
