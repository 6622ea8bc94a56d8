// Stand-in for UnityEngine.Canvas, Font and QualitySettings: they hold state and draw nothing.
namespace UnityEngine
{
	public class Canvas : Behaviour
	{
		public float scaleFactor = 1f;
		public int sortingOrder;

		/// <summary>Nothing is laid out or drawn, so there is nothing to bring up to date.</summary>
		public static void ForceUpdateCanvases() { }
	}

	public class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }
	}

	public static class QualitySettings
	{
		public static int vSyncCount { get; set; } = 1;
	}
}
