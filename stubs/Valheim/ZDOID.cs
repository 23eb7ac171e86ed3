// Stand-in for Valheim's ZDOID: a networked object's id, led by the uid of the peer that made it.
public struct ZDOID
{
    public ZDOID(long userID) { UserID = userID; }

    public long UserID { get; }
}
