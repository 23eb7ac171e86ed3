// Stand-in for Valheim's ZNetPeer: a connected peer, known by its uid.
public class ZNetPeer
{
    public long m_uid;
}
