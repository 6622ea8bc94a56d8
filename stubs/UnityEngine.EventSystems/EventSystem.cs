// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI): the current event system, the selected object
// and whether the pointer is over the UI.
namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		/// <summary>The event system enabled most recently; null once it is disabled.</summary>
		public static EventSystem current { get; set; }

		/// <summary>Whether the pointer is over a UI object. Nothing is drawn, so this is whatever the start sets.</summary>
		public bool pointerOverGameObject;

		GameObject selected;

		public GameObject currentSelectedGameObject => selected;

		public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

		public bool IsPointerOverGameObject() => pointerOverGameObject;

		protected virtual void OnEnable() => current = this;

		protected virtual void OnDisable()
		{
			if (current == this) current = null;
		}
	}
}
