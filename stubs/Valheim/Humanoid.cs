// Stand-in for Valheim's Humanoid: a character with an inventory that can use items.
using System.Runtime.CompilerServices;

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }

    // The stand-in knows no usable items: eating, equipping and the like do nothing here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || inventory == null || !inventory.GetAllItems().Contains(item)) return;
        Player player = this as Player;
        if (player != null) player.Message(MessageHud.MessageType.Center, "Nothing happens.");
    }
}
