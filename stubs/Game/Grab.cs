// Stand-in for the host game's grab and impact classes (PhysGrabObject, PhysGrabObjectCollider,
// PhysGrabber, PhysGrabHinge, PhysGrabObjectImpactDetector), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabDisable;
    public Rigidbody rb;
    public Vector3 centerPoint;
}

// Marks the collider a player grabs an object by.
public class PhysGrabObjectCollider : MonoBehaviour
{
}

public class PhysGrabber : MonoBehaviour
{
    // The local player's grabber: the first one, until it is destroyed.
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public PhysGrabObject grabbedPhysGrabObject;

    private void Awake()
    {
        if (instance != null) return;
        instance = this;
        isLocal = true;
    }
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool closed = true;
    public bool open;

    public void ForceOpen()
    {
        closed = false;
        open = true;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float impactThreshold = 150f;
    public int breakCount;

    public void Break(float impactForce, Vector3 contactPoint, int breakLevel, bool loseValue)
    {
        breakCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects)
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
