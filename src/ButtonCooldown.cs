/*
 * Makes a button, and any linked buttons, non-interactable for cooldown seconds after each click.
 * Update counts the time down and re-enables them all when it runs out. The click delegate is kept
 * in a field so OnDestroy removes the same instance that Start added.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ButtonCooldown : MonoBehaviour
{
    public float cooldown;
    [SerializeField]
    private Button[] linkedBtns;
    private UnityAction action;

    private Button btn;
    private float remaining;

    // Start is called before the first frame update
    private void Start()
    {
        action = () => OnClick();
        btn = GetComponent<Button>();
        btn.onClick.AddListener(action);
    }

    private void OnDestroy()
    {
        btn.onClick.RemoveListener(action);
    }

    private void OnClick()
    {
        remaining = cooldown;
        // With a cooldown of zero or less the buttons stay interactable, and Update never counts
        // down because remaining is not above zero.
        btn.interactable = remaining <= 0;
        if (linkedBtns != null)
        {
            for (int i = 0; i < linkedBtns.Length; i++)
            {
                linkedBtns[i].interactable = remaining <= 0;
            }
        }
    }

    private void Update()
    {
        if (remaining > 0)
        {
            remaining -= Time.deltaTime;
            if (remaining <= 0)
            {
                btn.interactable = true;
                if (linkedBtns != null)
                {
                    for (int i = 0; i < linkedBtns.Length; i++)
                    {
                        linkedBtns[i].interactable = true;
                    }
                }
            }
        }
    }
}
