/*
 * Drives one tooltip panel shared by the lobby controls. Show methods fill the text, record the
 * hovered row and restart a 0.5 s delay. The matching Update methods only refill the text, so a
 * hovered control can refresh without restarting the delay. Every fill ends in ResizeBox, which
 * rebuilds the layout and turns following on. Update then counts the delay down and afterwards
 * keeps the box at the pointer until HideDescription parks it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class DescriptionBox : MonoBehaviour
{
    public GameObject descriptionBox;
    public Text descriptionText;
    public GameObject imagery;
    public Image descriptionImg;
    public Image[] charFoodTypes;

    private const float timer = 0.5f;
    private bool showDescription;
    private float timeLeft = timer;
    private int currDescriptionIndex = -1;

    private void Update()
    {
        if (showDescription)
        {
            if (timeLeft <= 0)
            {
                // The box height is scaled by Screen.height / 768 to turn layout units into
                // pixels, and y is capped at the screen height minus that scaled height; e.g. a
                // 200-unit box on a 1536-pixel screen caps y at 1136.
                descriptionBox.transform.position = new Vector3(Input.mousePosition.x, Mathf.Min(Input.mousePosition.y, Screen.height - descriptionBox.GetComponent<RectTransform>().sizeDelta.y * (Screen.height / 768f)));
            }
            else
            {
                timeLeft -= Time.deltaTime;
            }
        }
    }

    public void ShowGenericDescription(string key)
    {
        descriptionText.text = TextTable.getValue(key);
        imagery.SetActive(false);
        timeLeft = 0;

        ResizeBox();
    }

    public void UpdateSlotStateDescription(FactionType type)
    {
        descriptionText.text = TextTable.getValue(type.ToString());
        imagery.SetActive(false);

        ResizeBox();
    }

    public void ShowSlotStateDescription(int index, FactionType type)
    {
        currDescriptionIndex = index;
        UpdateSlotStateDescription(type);
        timeLeft = timer;
    }

    public void UpdateMagicDescription(MagicSchool magic)
    {
        descriptionText.text = "<color=#DB9A9A>" + TextTable.getValue(magic.ToString()) + "</color>" + "\n\n" + TextTable.getValue(string.Format("desc_{0}", magic.ToString()));
        imagery.SetActive(false);

        ResizeBox();
    }

    public void ShowMagicDescription(int index, MagicSchool magic)
    {
        currDescriptionIndex = index;
        UpdateMagicDescription(magic);
        timeLeft = timer;
    }

    public void UpdateCharDescription(string name)
    {
        Character ch;

        if (!string.IsNullOrEmpty(name) && Prototypes.characters.TryGetValue(name, out ch))
        {
            descriptionText.text = "<color=#DB9A9A>" + ch.name + " " + TextTable.getValue("FromNationOfX") + " " +  ch.culture + "</color>" + "\n\n" + ch.GetDescription();
            descriptionImg.sprite = SpriteStore.getPortrait(ch.icon);
        }
        else
        {
            // A placeholder Character gives the food-icon loop below a foodTypes array to read
            // when the name is empty or unknown.
            ch = new Character(null, null);
            descriptionText.text = TextTable.getValue("NoCharacter");
            descriptionImg.sprite = SpriteStore.getPortrait("Unknown");
        }

        // Icon slots beyond the character's food types are hidden; e.g. three slots and two food
        // types show the first two icons and hide the third.
        for (int i = 0; i < charFoodTypes.Length; i++)
        {
            if (i >= ch.foodTypes.Length)
            {
                charFoodTypes[i].gameObject.SetActive(false);
            }
            else
            {
                charFoodTypes[i].gameObject.SetActive(true);
                charFoodTypes[i].sprite = SpriteStore.getIcon(ch.foodTypes[i].ToString());
            }
        }

        ResizeBox();
    }

    public void ShowCharDescription(int index, string name)
    {
        currDescriptionIndex = index;
        // Only this path turns the portrait area on; UpdateCharDescription leaves it as it is, and
        // every other fill turns it off.
        imagery.SetActive(true);
        UpdateCharDescription(name);
        timeLeft = timer;
    }

    public void ShowDifficultyDescription(int diff)
    {
        Difficulty difficulty = (Difficulty)diff;
        // Each modifier is shown as a signed percent change: 1.25 gives +25%, 0.8 gives -20%, and
        // 1.0 gives +0 because zero uses the first format section.
        descriptionText.text = Mathf.RoundToInt((World.FireModifier(difficulty) - 1) * 100).ToString("+0;-#") + "% " + TextTable.getValue("FireMod") + "\n" +
            Mathf.RoundToInt((World.DiseaseModifier(difficulty) - 1) * 100).ToString("+0;-#") + "% " + TextTable.getValue("DiseaseMod");
        imagery.SetActive(false);

        timeLeft = 0;

        ResizeBox();
    }

    public void HideDescription()
    {
        // Parks the box at the top-right corner of the screen and resets the delay for the next
        // Show call.
        descriptionBox.transform.position = new Vector3(Screen.width, Screen.height);
        timeLeft = timer;
        showDescription = false;
        currDescriptionIndex = -1;
    }

    private void ResizeBox()
    {
        VerticalLayoutGroup layoutGroup = descriptionText.transform.parent.GetComponent<VerticalLayoutGroup>();
        // Forcing a canvas update and then toggling the layout group off and on makes it recompute
        // its size for the new text.
        Canvas.ForceUpdateCanvases();
        layoutGroup.enabled = false;
        layoutGroup.enabled = true;
        showDescription = true;
    }
}
