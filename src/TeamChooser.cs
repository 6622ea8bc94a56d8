/*
 * Shows a slot's team number, with "-" for team 0, and relies on the base class for clickability
 * and clicks.
 */
using UnityEngine;
using UnityEngine.UI;

public class TeamChooser : PropertyChooser, UnityEngine.EventSystems.IPointerClickHandler
{
    protected override void Initialize(int index)
    {
        property = "Team";
        GetComponentInChildren<Text>().text = TextTable.getValue("-");
        base.Initialize(index);
    }

    protected override void OnUpdate(MetaData currentMap, FactionData[] factionData, bool isHost, int[] teams)
    {
        base.OnUpdate(currentMap, factionData, isHost, teams);
        GetComponentInChildren<Text>(true).text = teams[index] == 0 ? "-" : teams[index].ToString();
    }
}
