// Stand-in for Mirror.TransportError and Mirror.SceneOperation (Mirror): the enums the NetworkManager callbacks take.
namespace Mirror
{
    public enum TransportError : byte
    {
        DnsResolve,
        Refused,
        Timeout,
        Congestion,
        InvalidReceive,
        InvalidSend,
        ConnectionClosed,
        Unexpected
    }

    public enum SceneOperation : byte
    {
        Normal,
        LoadAdditive,
        UnloadAdditive
    }
}
