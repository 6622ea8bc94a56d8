// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Text, Image and RawImage (Unity UI): hold state, draw nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Graphic : UIBehaviour
	{
		public Color color = Color.white;

		public RectTransform rectTransform => transform as RectTransform;

		static Material defaultMaterial;
		Material assigned;

		/// <summary>The material set on the graphic, else the shared default UI material.</summary>
		public virtual Material material
		{
			get => assigned != null ? assigned : defaultMaterial != null ? defaultMaterial : defaultMaterial = new Material(Shader.Find("UI/Default"));
			set => assigned = value;
		}

		/// <summary>The material the graphic would be drawn with.</summary>
		public virtual Material materialForRendering => material;

		/// <summary>Fades what is drawn, which here is nothing; color is not changed (as in Unity).</summary>
		public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
	}

	public class MaskableGraphic : Graphic { }

	public class Text : MaskableGraphic
	{
		string value = "";

		public string text
		{
			get => value;
			set => this.value = value ?? "";
		}

		public Font font;
	}

	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }

		public Sprite sprite;
		public Type type = Type.Simple;
		public float alphaHitTestMinimumThreshold;

		float fill = 1f;

		/// <summary>How much of a Filled image shows, kept within 0..1.</summary>
		public float fillAmount
		{
			get => fill;
			set => fill = Mathf.Clamp01(value);
		}
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture;
	}
}
