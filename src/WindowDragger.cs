/*
 * Drags the window by this handle, moving the parent RectTransform and keeping it inside the
 * canvas found three levels up.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class WindowDragger : MonoBehaviour, IDragHandler, IPointerDownHandler {

	private RectTransform dragRectTransform;

	private Canvas canvas;

	private RectTransform canvasTransform;

	public void Start() {
		dragRectTransform = transform.parent.GetComponent<RectTransform>();
		canvas = transform.parent.parent.parent.GetComponent<Canvas>();
		canvasTransform = canvas.GetComponent<RectTransform>();
	}

	public void OnDrag(PointerEventData data) {
		// Dividing by scaleFactor turns screen-pixel movement into canvas units.
		dragRectTransform.anchoredPosition = new Vector2(
			Mathf.Clamp(dragRectTransform.anchoredPosition.x + data.delta.x / canvas.scaleFactor, 0f, canvasTransform.sizeDelta.x),
			Mathf.Clamp(dragRectTransform.anchoredPosition.y + data.delta.y / canvas.scaleFactor, 0f, canvasTransform.sizeDelta.y));
	}

	public void OnPointerDown(PointerEventData data) {
		// A right click (pointerId -2) hides the window while World.me exists; other presses draw
		// it last, in front.
		if(data.pointerId == -2) {
			dragRectTransform.gameObject.SetActive(World.me == null);
		}
		else{
			dragRectTransform.SetAsLastSibling();
		}
	}
}
