// Stands in for Unity Netcode's CustomMessagingManager: named messages between the host and its clients.
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode;

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager _manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

    internal CustomMessagingManager(NetworkManager manager)
    {
        _manager = manager;
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

    /// <summary>
    /// This stub ignores networkDelivery and sends every message the same way. Netcode picks the
    /// transport channel from the NetworkDelivery given (reliable, unreliable and so on).
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery)
    {
        _manager.SendNamed(clientId, messageName, messageStream.ToArray());
    }

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery)
    {
        byte[] payload = messageStream.ToArray();
        foreach (ulong id in clientIds) _manager.SendNamed(id, messageName, payload);
    }

    // Runs on the main thread; a message nobody listens to is dropped, as in Netcode.
    internal void Dispatch(ulong senderClientId, string name, byte[] payload)
    {
        if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            handler(senderClientId, new FastBufferReader(payload, Allocator.None));
    }
}
