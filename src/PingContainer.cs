/*
 * Tints every Image in the serialized array with the same color in one call.
 */
using UnityEngine;
using UnityEngine.UI;

public class PingContainer : MonoBehaviour
{
    [SerializeField]
    private Image[] images;

    public void SetColor(Color c)
    {
        for(int i = 0; i < images.Length; i++)
        {
            images[i].color = c;
        }
    }
}
