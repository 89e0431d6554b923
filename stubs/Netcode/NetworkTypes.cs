// Stands in for small Unity Netcode and Unity.Collections types: NetworkDelivery, NetworkTime, Allocator.
namespace Unity.Netcode
{
    // Loopback TCP is reliable and ordered, so every delivery mode behaves the same.
    public enum NetworkDelivery
    {
        Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced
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
        Invalid, None, Temp, TempJob, Persistent
    }
}
