/*
 * Locks a dropdown for cooldown seconds after each value change, and Update unlocks it when the
 * countdown runs out. The stored listener is removed again in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Dropdown))]
public class DropdownCooldown : MonoBehaviour
{
    public float cooldown;
    private UnityAction<int> action;

    private Dropdown dropdown;
    private float remaining;

    // Start is called before the first frame update
    private void Start()
    {
        // The wrapper discards the newly selected index and passes 0, since the cooldown does not
        // depend on it.
        action = (int a) => OnClick(0);
        dropdown = GetComponent<Dropdown>();
        dropdown.onValueChanged.AddListener(action);
    }

    private void OnDestroy()
    {
        dropdown.onValueChanged.RemoveListener(action);
    }

    private void OnClick(int val)
    {
        remaining = cooldown;
        // A cooldown of zero or less leaves the dropdown usable.
        dropdown.interactable = remaining <= 0;
    }

    private void Update()
    {
        if (remaining > 0)
        {
            remaining -= Time.deltaTime;
            if (remaining <= 0)
            {
                dropdown.interactable = true;
            }
        }
    }
}
