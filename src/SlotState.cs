/*
 * Shows a slot's type as an icon and lets the host cycle it. It overrides OnUpdate without calling
 * the base, so its own rule alone decides whether the button is clickable.
 */
using UnityEngine;
using UnityEngine.UI;

public class SlotState : PropertyChooser
{
    private Image icon;
    private FactionType type;

    protected override void Initialize(int index)
    {
        property = "SlotState";
        icon = GetComponentsInChildren<Image>()[1];

        base.Initialize(index);
    }

    protected override void OnUpdate(MetaData currentMap, FactionData[] factionData, bool isHost, int[] teams)
    {
        NetworkPlayerLOA networkPlayer = NetworkManagerLOA.Room.GetPlayerWithFactionId(index);
        // Clickable only for the host with unlocked settings, on a slot that is neither the local
        // player's nor held by a networked player.
        GetComponent<Button>().interactable = (!currentMap.lockFactionSettings && isHost && Faction.localFactionId != index && networkPlayer == null);

        // A None slot keeps the previous icon and cached type.
        if (factionData[index].type != FactionType.None)
        {
            icon.sprite = SpriteStore.getIcon(factionData[index].type.ToString());
            type = factionData[index].type;
        }

        if (isMouseOver)
        {
            FindObjectOfType<DescriptionBox>().UpdateSlotStateDescription(type);
        }
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data)
    {
        isMouseOver = true;
        FindObjectOfType<DescriptionBox>().ShowSlotStateDescription(index, type);
    }
}
