using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ButtonHotkey : MonoBehaviour
{
    [SerializeField]
    private KeyCode key;
    private Button button;

    // Start is called before the first frame update
    private void Start()
    {
        button = GetComponent<Button>();
    }

    // Update is called once per frame
    private void Update()
    {
        // Ignored while a text field has focus, so typing in chat does not press buttons.
        if (Input.GetKeyDown(key) && button.enabled && button.interactable && !UIController.inputFieldInFocus)
        {
            button.onClick?.Invoke();
        }
    }
}
