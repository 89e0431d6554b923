// Stands in for Unity Netcode's NetworkObject.
using UnityEngine;

namespace Unity.Netcode;

public class NetworkObject : MonoBehaviour
{
    // Ids count per process, so a scene built in the same order has the same ids on every peer.
    private static ulong _lastId;

    public bool IsSpawned { get; private set; }

    public ulong NetworkObjectId { get; private set; }

    public void Spawn()
    {
        if (IsSpawned) return;
        NetworkObjectId = ++_lastId;
        IsSpawned = true;
    }
}
