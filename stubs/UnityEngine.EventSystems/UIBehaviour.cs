// Stand-in for UnityEngine.EventSystems.UIBehaviour (Unity UI): the base of the UI components.
namespace UnityEngine.EventSystems
{
	public class UIBehaviour : MonoBehaviour
	{
		/// <summary>True while the component is enabled on an active object.</summary>
		public virtual bool IsActive() => isActiveAndEnabled;
	}
}
