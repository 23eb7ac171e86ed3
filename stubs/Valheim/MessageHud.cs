// Stand-in for Valheim's MessageHud: only the message kinds Player.Message takes.
public static class MessageHud
{
    public enum MessageType { Center = 2 }
}
