// Stand-in for Valheim's Hoverable: something that shows text when the player looks at it.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
