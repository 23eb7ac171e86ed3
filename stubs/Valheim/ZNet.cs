// Stand-in for Valheim's ZNet: a single local peer that is the server.
public class ZNet
{
    public static ZNet instance;
    private static long s_uid;

    internal ZNet()
    {
        s_uid = System.Random.Shared.NextInt64(1000000000L, 9000000000L);
    }

    public static long GetUID() { return s_uid; }

    public bool IsServer() { return true; }

    // We are the server, so there is no server peer to reach.
    public ZNetPeer GetServerPeer() { return null; }
}
