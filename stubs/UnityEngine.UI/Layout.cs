// Stand-in for UnityEngine.UI.ScrollRect and VerticalLayoutGroup (Unity UI): hold state, lay nothing out.
namespace UnityEngine.UI
{
	public class ScrollRect : EventSystems.UIBehaviour
	{
		float vertical = 1f;

		/// <summary>Scroll position from 0 (bottom) to 1 (top).</summary>
		public float verticalNormalizedPosition
		{
			get => vertical;
			set => vertical = Mathf.Clamp01(value);
		}
	}

	public class VerticalLayoutGroup : EventSystems.UIBehaviour { }
}
