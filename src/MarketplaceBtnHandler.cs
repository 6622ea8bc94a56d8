/*
 * Forwards clicks on a ware button to the UI controller. It trades 10 units while left shift is
 * held and 1 otherwise, and flags right-clicks, which carry pointer id -2.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class MarketplaceBtnHandler : MonoBehaviour, IPointerClickHandler
{
    public Ware ware;
    public UIController uiCtrl;

    public void OnPointerClick(PointerEventData data)
    {
        bool holdShift = Input.GetKey(KeyCode.LeftShift);
        int amount = holdShift ? 10 : 1;

        uiCtrl.OnTradeWareClicked(ware, amount, data.pointerId == -2);
    }
}
