/*
 * Scrolls the line renderer's material texture sideways as time passes, so the lightning line
 * appears to move.
 */
using UnityEngine;

public class AnimatedLightning : MonoBehaviour
{
    public LineRenderer lineRenderer;
    public Texture2D texture;

    private void Update()
    {
        lineRenderer.material.mainTextureOffset = new Vector2(Time.time, 0);
    }
}
