/*
 * Shows a campaign chapter's title and types out its description one character at a time, pausing
 * longer after periods and commas. The texts are read from the world metadata when the panel is
 * enabled. If the panel is deactivated before LoadScene has set started, the campaign selection is
 * cleared and the menu's closed book is shown again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class CampaignNarrator : MonoBehaviour
{
    public Image background;
    public Text chapterName, narrationText;

    private const float timer = 0.03f;
    private float timeLeft;
    private int currentIndex;
    private string textToNarrate;

    private bool started;

    private void OnEnable()
    {
        // Adds a one second pause before the first character appears.
        timeLeft = 1;
        if (Campaign.currCampaign != null)
        {
			// The value at index -1 is tried first; index 0 is the fallback when that comes back
			// blank.
			chapterName.text = World.data.metaData.displayName.getValue(-1);
			if (string.IsNullOrWhiteSpace(chapterName.text))
			{
				chapterName.text = World.data.metaData.displayName.getValue(0);
			}
            textToNarrate = World.data.metaData.description.getValue(-1);
            if (string.IsNullOrWhiteSpace(textToNarrate))
            {
                textToNarrate = World.data.metaData.description.getValue(0);
            }
            string bg = Campaign.currCampaign.GetBackground();
            background.gameObject.SetActive(!string.IsNullOrEmpty(bg));
        }
    }

    private void OnDisable()
    {
        // activeSelf is false only when this object itself was deactivated, not just a parent.
        // After LoadScene, started stays true, so a scene change keeps the campaign selection.
        if (!started && !gameObject.activeSelf)
        {
            MenuController menu = FindObjectOfType<MenuController>();
            if (menu)
            {
                menu.closedBook.SetActive(true);
            }
            textToNarrate = null;
            timeLeft = 0;
            currentIndex = 0;
            Campaign.currCampaign = null;
            Campaign.currChapterIndex = -1;
            narrationText.text = "";
        }
    }

    private void Update()
    {
        if (textToNarrate != null && currentIndex < textToNarrate.Length)
        {
            timeLeft -= Time.deltaTime;
            // Several characters can be added in one frame when the frame outlasts the delay; for
            // example, a 0.1 s frame at 0.03 s per character adds about three.
            while (timeLeft <= 0 && currentIndex < textToNarrate.Length)
            {
                char charJustAppended = textToNarrate[currentIndex++];
                // The full text always stays in the label, with the untyped rest wrapped in a
                // fully transparent color tag, so the layout does not shift as letters appear.
                narrationText.text = textToNarrate.Substring(0, currentIndex) + "<color=#00000000>" + textToNarrate.Substring(currentIndex) + "</color>";
                // Delays are 0.15 s after a period that meets this check, 0.06 s after a comma and
                // 0.03 s otherwise.
                if (charJustAppended == '.' && currentIndex < textToNarrate.Length - 1 && textToNarrate[currentIndex + 1] != '.')
                {
                    timeLeft += timer * 5;
                }
                else if (charJustAppended == ',')
                {
                    timeLeft += timer * 2;
                }
                else
                {
                    timeLeft += timer;
                }
            }
        }
    }

    public void LoadScene(int index)
    {
        started = true;
        SceneManager.LoadScene(index);
    }
}
