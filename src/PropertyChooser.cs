/*
 * Base for the clickable controls in a lobby row. Initialize stores the slot number and subscribes
 * OnUpdate to the static lobby event, and OnDestroy undoes both. Clicks raise trigger, which
 * LobbyController routes to OnPropertyChanged together with a direction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PropertyChooser : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    protected bool isMouseOver;
    protected int index;
    protected string property;
    public event System.Action<string, int, int> trigger;

    protected virtual void Initialize(int index)
    {
        this.index = index;
        LobbyController.OnUpdateLobby += OnUpdate;
    }

    protected virtual void OnUpdate(MetaData currentMap, FactionData[] factionData, bool isHost, int[] teams)
    {
        if(property == "SlotState")
        {
            GetComponent<Button>().interactable = isHost && !currentMap.lockFactionSettings && NetworkManagerLOA.Room.GetPlayerWithFactionId(index) == null;
        }

        if (currentMap.lockFactionSettings)
        {
            GetComponent<Button>().interactable = false;
        }
        else if (isHost)
        {
            // As host, a slot is editable when no networked player holds it or when the player
            // holding it has authority here.
            GetComponent<Button>().interactable = NetworkManagerLOA.Room.GetPlayerWithFactionId(index) == null || NetworkManagerLOA.Room.GetPlayerWithFactionId(index)?.hasAuthority == true;
        }
        else
        {
            // A client may edit only the slot of a player it has authority over; an empty slot
            // gives false.
            GetComponent<Button>().interactable = NetworkManagerLOA.Room.GetPlayerWithFactionId(index)?.hasAuthority ?? false;
        }

    }

    private void OnDestroy()
    {
        LobbyController.OnUpdateLobby -= OnUpdate;
        trigger = null;
    }

    public void OnPointerClick(PointerEventData data)
    {
        if (GetComponent<Button>().interactable)
        {
            // pointerId -1 is the left mouse button, which gives +1; any other pointer gives -1.
            trigger(property, index, data.pointerId == -1 ? 1 : -1);
        }
    }

    public virtual void OnPointerEnter(PointerEventData data)
    {
        isMouseOver = true;
    }

    public void OnPointerExit(PointerEventData data)
    {
        FindObjectOfType<DescriptionBox>().HideDescription();
        isMouseOver = false;
    }
}
