/*
 * Displays a lobby row's character name: each lobby update copies the slot's character into the
 * label and, while the pointer is over it, refreshes the shared description box.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharChooser : PropertyChooser
{
    private string character;
    private Text charName;

    protected override void Initialize(int index)
    {
        property = "Character";
        charName = GetComponentInChildren<Text>();

        base.Initialize(index);
    }

    protected override void OnUpdate(MetaData currentMap, FactionData[] factionData, bool isHost, int[] teams)
    {
        base.OnUpdate(currentMap, factionData, isHost, teams);
        // Cached so OnPointerEnter can open the description for the current character.
        character = charName.text = factionData[index].character;

        if (isMouseOver)
        {
            FindObjectOfType<DescriptionBox>().UpdateCharDescription(character);
        }
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data)
    {
        isMouseOver = true;
        FindObjectOfType<DescriptionBox>().ShowCharDescription(index, character);
    }
}
