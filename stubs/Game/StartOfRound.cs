// Stands in for the game's StartOfRound: the round's players and which network client plays in which slot.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public PlayerControllerB[] allPlayerScripts;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening)
        {
            return;
        }

        net.OnClientConnectedCallback += AddPlayer;
        net.OnClientDisconnectCallback += id => ClientPlayerList.Remove(id);
        foreach (ulong id in net.ConnectedClientsIds)
        {
            AddPlayer(id);
        }

        AddPlayer(NetworkManager.ServerClientId);
        AddPlayer(net.LocalClientId);
    }

    // Client n plays in slot n (the host is 0); a client takes its own slot once its id is known.
    private void AddPlayer(ulong clientId)
    {
        if (clientId >= (ulong)allPlayerScripts.Length)
        {
            return;
        }

        ClientPlayerList[clientId] = (int)clientId;
        if (clientId == NetworkManager.Singleton.LocalClientId && GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.localPlayerController = allPlayerScripts[clientId];
        }
    }
}
