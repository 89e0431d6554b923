// Stands in for the game's GrabbableObject (an item a player can hold, pocket and use), its Item data and its Battery.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public PlayerControllerB playerHeldBy;
    public bool isBeingUsed;

    public virtual void Start()
    {
        // A new battery-powered item comes with a charged battery.
        if (insertedBattery == null && itemProperties != null && itemProperties.requiresBattery)
        {
            insertedBattery = new Battery(false, 1f);
        }

        // The other copies' uses of this item reach it from now on (see UseItem).
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsListening)
        {
            net.CustomMessagingManager.RegisterNamedMessageHandler(UseMessage, OnUse);
        }
    }

    // The game's use RPCs travel as a named message of this item's own.
    private string UseMessage => "ItemActivate " + GetComponent<NetworkObject>().NetworkObjectId;

    // A player uses the item: their copy runs it at once and the use goes to the server, which has
    // every other copy in the lobby, its own included, run it too.
    public void UseItem(bool used)
    {
        ItemActivate(used);
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsListening)
        {
            PassUse(net, used, net.LocalClientId);
        }
    }

    private void OnUse(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out bool used);
        ItemActivate(used);
        if (NetworkManager.Singleton.IsServer)
        {
            PassUse(NetworkManager.Singleton, used, sender);
        }
    }

    // From a client to the server; from the server to every client but the one whose copy ran it already.
    private void PassUse(NetworkManager net, bool used, ulong from)
    {
        List<ulong> to = net.IsServer ? net.ConnectedClientsIds.Where(id => id != from).ToList() : new List<ulong> { NetworkManager.ServerClientId };
        var writer = new FastBufferWriter(1, Allocator.Temp, 1);
        writer.WriteValueSafe(used);
        net.CustomMessagingManager.SendNamedMessage(UseMessage, to, writer, NetworkDelivery.ReliableFragmentedSequenced);
        writer.Dispose();
    }

    public virtual void Update()
    {
        // A held item goes wherever its holder goes.
        if (playerHeldBy != null)
        {
            transform.position = playerHeldBy.transform.position;
        }

        // An item in use drains its battery and switches off once the battery is empty.
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && insertedBattery != null && !insertedBattery.empty)
        {
            insertedBattery.charge -= Time.deltaTime / itemProperties.batteryUsage;
            if (insertedBattery.charge <= 0f)
            {
                insertedBattery.charge = 0f;
                insertedBattery.empty = true;
                UseUpBatteries();
            }
        }
    }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    public virtual void ItemActivate(bool used)
    {
        isBeingUsed = used;
    }

    public virtual void DiscardItem()
    {
        playerHeldBy = null;
    }
}

public class Item : ScriptableObject
{
    public bool requiresBattery;
    // Seconds of use that one full battery lasts.
    public float batteryUsage = 600f;
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}
