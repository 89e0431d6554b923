// Stands in for the game's GameNetworkManager: knows the local player and leaves the lobby.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsListening)
        {
            net.Shutdown();
        }
    }
}
