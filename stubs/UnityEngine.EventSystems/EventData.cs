// Stand-in for UnityEngine.EventSystems.BaseEventData and PointerEventData (Unity UI): what a handler is told.
namespace UnityEngine.EventSystems
{
	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem) { }
	}

	public class PointerEventData : BaseEventData
	{
		/// <summary>-1 for the left button, -2 for the right, -3 for the middle.</summary>
		public int pointerId;
		/// <summary>How far the pointer moved since the last event, in screen pixels.</summary>
		public Vector2 delta;

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
	}
}
