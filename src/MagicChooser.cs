/*
 * Shows a lobby row's magic school as an icon: each lobby update picks the icon by the school's
 * name and, while the pointer is over it, refreshes the shared description box.
 */
using UnityEngine;
using UnityEngine.UI;

public class MagicChooser : PropertyChooser
{
    private Image icon;
    private MagicSchool magic;

    protected override void Initialize(int index)
    {
        property = "Magic";
        // Index 1 skips the first Image found, which is this object's own Image when it has one.
        icon = GetComponentsInChildren<Image>()[1];
        base.Initialize(index);
    }

    protected override void OnUpdate(MetaData currentMap, FactionData[] factionData, bool isHost, int[] teams)
    {
        base.OnUpdate(currentMap, factionData, isHost, teams);
        magic = factionData[index].magic;

        icon.sprite = SpriteStore.getIcon(factionData[index].magic.ToString());
        if (isMouseOver)
        {
            FindObjectOfType<DescriptionBox>().UpdateMagicDescription(magic);
        }
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data)
    {
        isMouseOver = true;
        FindObjectOfType<DescriptionBox>().ShowMagicDescription(index, magic);
    }
}
