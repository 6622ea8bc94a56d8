/*
 * Forwards clicks on a ware button to the UIController given by AddController, playing its click
 * sound first; AddController has to run before any click.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class WareButtonHandler : MonoBehaviour, IPointerClickHandler {

	UIController uiCtrl;

	public Ware ware;

	public Toggle toggle = null;

	public Text number = null;

	void Awake() {
		number = GetComponentInChildren<Text>();
		toggle = GetComponent<Toggle>();
	}

	public void AddController(UIController uiCtrl) {
		this.uiCtrl = uiCtrl;
	}

	public void OnPointerClick(PointerEventData data) {
		uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound);
		uiCtrl.OnWareButtonClicked(data.pointerId, ware);
	}
}
