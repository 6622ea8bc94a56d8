/*
 * Opens the serialized link through Application.OpenURL whenever OnClick is called.
 */
using UnityEngine;

public class ButtonLink : MonoBehaviour
{
    [SerializeField]
    private string link;

    public void OnClick()
    {
        Application.OpenURL(link);
    }
}
