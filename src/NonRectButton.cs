/*
 * Makes clicks ignore image pixels with alpha below treshold.
 */
using UnityEngine;
using UnityEngine.UI;

public class NonRectButton : MonoBehaviour
{
    public float treshold = 0.5f;

    void Start()
    {
        GetComponent<Image>().alphaHitTestMinimumThreshold = treshold;
    }

}
