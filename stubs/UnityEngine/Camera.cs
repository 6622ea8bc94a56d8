// Stand-in for UnityEngine.Camera: an orthographic camera that draws nothing but converts between screen, viewport and world points.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		static Camera cachedMain;

		public bool orthographic = true;
		public float orthographicSize = 5f;
		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public float depth;
		public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

		/// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
		public static Camera main
		{
			get
			{
				if (cachedMain != null && cachedMain.isActiveAndEnabled && cachedMain.CompareTag("MainCamera")) return cachedMain;
				cachedMain = null;
				foreach (Camera c in FindObjectsOfType<Camera>())
				{
					if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) { cachedMain = c; break; }
				}
				return cachedMain;
			}
		}

		public int pixelWidth => Screen.width;
		public int pixelHeight => Screen.height;
		public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
		public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

		// Half the world height and width the camera sees.
		float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
		float HalfWidth => HalfHeight * aspect;

		/// <summary>Viewport (0..1, 0..1, z = distance in front of the camera) to world.</summary>
		public Vector3 ViewportToWorldPoint(Vector3 v)
		{
			Vector3 p = transform.position;
			float scale = orthographic ? 1f : v.z;
			return new Vector3(p.x + (v.x - 0.5f) * 2f * HalfWidth * scale, p.y + (v.y - 0.5f) * 2f * HalfHeight * scale, p.z + v.z);
		}

		/// <summary>World to viewport (0..1, 0..1, z = distance in front of the camera).</summary>
		public Vector3 WorldToViewportPoint(Vector3 w)
		{
			Vector3 p = transform.position;
			float dz = w.z - p.z;
			float scale = orthographic ? 1f : (dz == 0f ? 1f : dz);
			float hw = HalfWidth * scale, hh = HalfHeight * scale;
			return new Vector3(hw == 0f ? 0.5f : (w.x - p.x) / (2f * hw) + 0.5f, hh == 0f ? 0.5f : (w.y - p.y) / (2f * hh) + 0.5f, dz);
		}

		public Vector3 ScreenToViewportPoint(Vector3 s) =>
			new Vector3(Screen.width > 0 ? s.x / Screen.width : 0f, Screen.height > 0 ? s.y / Screen.height : 0f, s.z);

		public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);

		public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));

		public Vector3 WorldToScreenPoint(Vector3 w) => ViewportToScreenPoint(WorldToViewportPoint(w));
	}
}
