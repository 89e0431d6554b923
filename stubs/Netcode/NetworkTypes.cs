// Stands in for small Unity Netcode and Unity.Collections types: NetworkDelivery, NetworkTime, Allocator.
namespace Unity.Netcode
{
    // Loopback TCP is reliable and ordered, as this mode asks.
    public enum NetworkDelivery
    {
        ReliableFragmentedSequenced
    }

    public readonly struct NetworkTime(double time)
    {
        public double Time { get; } = time;
    }
}

namespace Unity.Collections
{
    // Buffers are managed arrays here, so the allocator is only carried along.
    public enum Allocator
    {
        None, Temp
    }
}
