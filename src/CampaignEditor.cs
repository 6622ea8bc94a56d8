/*
 * Builds the campaign menu's button lists and ties them to the static Campaign.currCampaign,
 * Campaign.currChapterIndex and World.data, which other code reads. Start loads the built-in and
 * user campaign files and makes a button for each. Selecting a campaign sets currCampaign. In edit
 * mode it also fills the variable and chapter lists; otherwise it restores the saved chapter from
 * PlayerPrefs. Each variable or chapter edit goes through Campaign first, and the button at the
 * same index is updated after.
 */
using Valritec;
using Valritec.Triggers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Edit-mode menu page for story campaigns. Lists the built-in and the user's campaign files, shows the selected
/// campaign's variables and chapters, and keeps those button lists in step with the campaign's own
/// lists by index.
/// </summary>
public class CampaignEditor : MonoBehaviour {

	/// <summary>
	/// Found in Start; the button listeners, which play its click sound, need it to be set.
	/// </summary>
	MenuController menuCtrl;
	[SerializeField] GameObject campaignNarrator;

	[SerializeField] GameObject openCampaign;
	[SerializeField] GameObject newChapterSettings;

	[SerializeField] GameObject campaignPrefab;
	[SerializeField] Transform campaignContainer;
	[SerializeField] InputField campaignName;
	[SerializeField] InputField campaignDesc;
	List<GameObject> campaignGos;

	[SerializeField] GameObject variablePrefab;
	[SerializeField] Transform variableContainer;
	[SerializeField] InputField variableName;
	[SerializeField] InputField variableValue;
	List<GameObject> variableGos;

	[SerializeField] GameObject chapterPrefab;
	[SerializeField] Transform chapterContainer;
	List<GameObject> chapterGos;

	List<string> customCampaigns;
	/// <summary>
	/// Loaded in every build, because StartTutorial and EditCampaign search these assets by name
	/// even where no buttons are made for them.
	/// </summary>
	TextAsset[] defaultCampaigns;

	/// <summary>
	/// Null while no variable is chosen; EditVariable and DeleteVariable do nothing then.
	/// </summary>
	Variable selectedVariable;

	void Start() {

		menuCtrl = FindObjectOfType<MenuController>();
		ReadCampaignData();

	}

	void ReadCampaignData() {

		defaultCampaigns = Resources.LoadAll<TextAsset>("Campaigns/");

		campaignGos = new List<GameObject>();
		// The edit-mode button lists exist in every build; only the built-in campaign buttons are
		// made in the editor.
		variableGos = new List<GameObject>();
		chapterGos = new List<GameObject>();

		if (Application.isEditor) {

			// Only the editor sorts by name; StartTutorial matches by name, so it works with the
			// unsorted array too.
			defaultCampaigns = defaultCampaigns.OrderBy(c => c.name).ToArray();

			for (int i = 0; i < defaultCampaigns.Length; i++) {

				GameObject go = Instantiate(campaignPrefab, campaignContainer);
				go.GetComponentInChildren<Text>().text = defaultCampaigns[i].name;

				// A copy of i is captured so each button keeps its own index; the loop variable is
				// shared by every closure and would be past the end when clicked.
				int index = i;
				go.GetComponent<Button>().onClick.AddListener (() => { menuCtrl.uiAudioSource.PlayOneShot(menuCtrl.clickSfx); SelectCampaign(defaultCampaigns[index]); });

				campaignGos.Add(go);
			}
		}

		// The user's own campaigns, saved under PathToCustomCampaigns, are listed in every build.
		customCampaigns = Directory.GetFiles(FileManager.PathToCustomCampaigns, "*.bytes").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList();

		for (int i = 0; i < customCampaigns.Count; i++) {

			GameObject go = Instantiate(campaignPrefab, campaignContainer);
			go.GetComponentInChildren<Text>(true).text = customCampaigns[i];

			int index = i;
			// Each click loads the file from disk again, so the selection is a fresh copy rather
			// than one kept from an earlier click.
			go.GetComponent<Button>().onClick.AddListener (() => { menuCtrl.uiAudioSource.PlayOneShot(menuCtrl.clickSfx); SelectCampaign(FileManager.LoadFile<Campaign>(FileManager.PathToCustomCampaigns, customCampaigns[index], "bytes")); });

			campaignGos.Add(go);
		}

		// A campaign still set at Start carries over from earlier; in edit mode its page is
		// reopened and its lists rebuilt, and in play with a loaded chapter the narrator is shown
		// in place of the closed book.
		if (Campaign.currCampaign != null) {

			if (World.isEditMode) {

				// The pages are turned to 2 and then back to 1, so page 1 is shown last.
				menuCtrl.TurnPage(2);
				menuCtrl.TurnPage(1);
				SelectCampaign(Campaign.currCampaign);

			} else if (World.data != null && Campaign.currCampaign != null) {

				menuCtrl.closedBook.SetActive(false);
				campaignNarrator.SetActive(true);
			}

		} else {

			Campaign.currCampaign = null;
		}
	}

	public void Back() {

		UnselectCampaign();
	}

	public void Forward() {

	}

	public void StartTutorial() {

		// The tutorial resumes at the chapter stored under the "Tutorial" key, or 0 if none is
		// stored, overriding the index SelectCampaign read.
		for (int i = 0; i < defaultCampaigns.Length; i++) {

			if (defaultCampaigns[i].name == "Tutorial") {

				SelectCampaign (defaultCampaigns [i]);
				SelectChapter (PlayerPrefs.GetInt ("Tutorial", 0));
				StartCampaign ();
				break;
			}
		}
	}

	void SelectCampaign(TextAsset file) {

		// A file that loads as null is ignored and the current selection stays as it was.
		Campaign c = FileManager.LoadFile<Campaign>(file);
		if (c != null) {
			SelectCampaign(c);
		}
	}

	void SelectCampaign(Campaign campaign) {

		// Unselecting first destroys the old variable and chapter buttons; without it the new
		// campaign's buttons would be added after the old ones and the indexes would no longer
		// match.
		if (Campaign.currCampaign != null) {
			UnselectCampaign();
		}

		Campaign.currCampaign = campaign;
		// Forward opens the map editor on the selected chapter, or on a new map that becomes one.
		menuCtrl.forwardButton.gameObject.SetActive(true);
		if (World.isEditMode) {

			openCampaign.SetActive (false);
			newChapterSettings.SetActive (true);
			campaignName.text = Campaign.currCampaign.displayName.getValue ();
			campaignDesc.text = Campaign.currCampaign.description.getValue ();

			Campaign.currCampaign.IterateVariables (delegate (Variable var) {

				GameObject go = Instantiate (variablePrefab, variableContainer);
				go.GetComponentInChildren<Text> ().text = var.name;
				go.GetComponent<Button> ().onClick.AddListener (() => {
					SelectVariable (var);
				});

				variableGos.Add (go);
			});

			// The chapter buttons are made in iteration order, so chapterGos[i] matches the
			// campaign's chapter i, and a button selects the chapter at its place in chapterGos.
			Campaign.currCampaign.IterateChapters (delegate (UnifiedData chapter) {

				GameObject go = Instantiate (chapterPrefab, chapterContainer);
				go.GetComponentInChildren<Text> ().text = chapter.metaData.displayName.getValue ();

				// The index is looked up at click time, not captured, so the button still selects
				// the right chapter after earlier buttons are deleted.
				go.GetComponent<Button> ().onClick.AddListener (() => { menuCtrl.uiAudioSource.PlayOneShot(menuCtrl.clickSfx); SelectChapter(chapterGos.IndexOf(go)); });

				chapterGos.Add (go);
			});

		} else {

			// Play progress is stored in PlayerPrefs under the campaign's file name, starting at
			// chapter 0.
			Campaign.currChapterIndex = PlayerPrefs.GetInt (campaign.GetFileName (), 0);
		}
	}

	public void UnselectCampaign() {

		menuCtrl.forwardButton.gameObject.SetActive(false);

		Campaign.currCampaign = null;
		// -1 means no chapter is selected; DeleteChapter checks for it.
		Campaign.currChapterIndex = -1;

		if (World.isEditMode) {

			openCampaign.SetActive (true);
			newChapterSettings.SetActive (false);

			for (int i = 0; i < campaignGos.Count; i++) {
				campaignGos [i].GetComponent<Button> ().interactable = true;
			}

			for (int i = 0; i < variableGos.Count; i++) {
				Destroy (variableGos [i]);
			}
			variableGos.Clear ();

			for (int i = 0; i < chapterGos.Count; i++) {
				Destroy (chapterGos [i]);
			}
			chapterGos.Clear ();

			selectedVariable = null;
			variableName.gameObject.SetActive (false);
			variableValue.gameObject.SetActive (false);
		}
			
	}

	void StartCampaign() {

		if (Campaign.currCampaign == null) {
			return;
		}

		menuCtrl.openBook.SetActive(false);
		campaignNarrator.SetActive(true);
	}

	public void CreateCampaign() {

		//create new campaign
		Campaign newCampaign = new Campaign();
		// The display name starts at entry 0; nothing is written to disk until SaveCampaign.
		newCampaign.displayName.setValue (0, "New Campaign");

		//create ui item
		GameObject go = Instantiate(campaignPrefab, campaignContainer);
		go.GetComponentInChildren<Text>().text = newCampaign.GetFileName();
		go.GetComponent<Button>().onClick.AddListener (() => { SelectCampaign (newCampaign); });
		campaignGos.Add(go);

		//setup
		SelectCampaign(newCampaign);
	}

	public void SaveCampaign() {

		// Fails with a notification; it needs a selected campaign.
		if (!FileManager.SaveFile (Campaign.currCampaign.GetFileName ())) {
			menuCtrl.ShowNotification (TextTable.getValue("FailSaveCmp"), "OK");
		}
	}

	public void EditCampaign() {

		// The description is stored before the name checks, so it is kept even when the new name
		// is refused.
		Campaign.currCampaign.description.setValue (0, campaignDesc.text);

		for (int i = 0; i < defaultCampaigns.Length; i++) {

			// A name equal to any built-in campaign's asset name is refused, and so is a blank
			// one.
			if (defaultCampaigns [i].name == campaignName.text) {
				return;
			}
		}

		if (!string.IsNullOrWhiteSpace(campaignName.text)) {
			Campaign.currCampaign.displayName.setValue (0, campaignName.text);
		}
	}

	void SelectChapter(int i) {

		// The index must be set first, because GetCurrentChapter reads the chapter it selects.
		Campaign.currChapterIndex = i;
		World.data = Campaign.currCampaign.GetCurrentChapter();
	}

	public void CopyChapter() {

		// A non-null result means a chapter was copied; the selection is cleared and every chapter
		// button rebuilt so the buttons follow the campaign's new chapter order.
		if (Campaign.currCampaign.CopyChapter () != null) {

			UnselectChapter ();

			//remove all old chapters
			for (int j = 0; j < chapterGos.Count; j++) {
				Destroy (chapterGos [j]);
			}
			chapterGos.Clear ();

			//create new chapters

			Campaign.currCampaign.IterateChapters (delegate(UnifiedData chapter) {

				GameObject go = Instantiate (chapterPrefab, chapterContainer);
				go.GetComponentInChildren<Text> ().text = chapter.metaData.displayName.getValue ();

				go.GetComponent<Button> ().onClick.AddListener (() => { SelectChapter (chapterGos.IndexOf (go)); });

				chapterGos.Add (go);
			});
		}
	}

	public void UnselectChapter() {

		for (int i = 0; i < chapterGos.Count; i++) {
			chapterGos[i].GetComponent<Button>().interactable = true;
		}
		Campaign.currChapterIndex = -1;
		World.data = null;
	}

	public void DeleteChapter() {

		if (Campaign.currChapterIndex != -1) {

			// The button is taken by index before RemoveChapter, and UnselectChapter runs last, so
			// currChapterIndex still names the chosen chapter while it is removed.
			GameObject go = chapterGos [Campaign.currChapterIndex];
			Campaign.currCampaign.RemoveChapter ();
			Destroy (go);
			chapterGos.Remove (go);
			UnselectChapter ();
		}
	}

	void SelectVariable(Variable var) {

		variableName.text = var.name;
		variableValue.text = var.value.ToString ();

		selectedVariable = var;
		variableName.gameObject.SetActive (true);
		variableValue.gameObject.SetActive (true);
	}

	public void CreateVariable() {

		// Null means the campaign made no variable, and no button is added.
		Variable var = Campaign.currCampaign.CreateVariable ();
		if (var == null) {
			return;
		}

		GameObject go = Instantiate (variablePrefab, variableContainer);
		go.GetComponentInChildren<Text> ().text = var.name;
		go.GetComponent<Button> ().onClick.AddListener (() => {
			SelectVariable (var);
		});

		// Appended at the end; this matches IndexOfVariable only if the campaign also adds the new
		// variable last.
		variableGos.Add (go);

		SelectVariable (var);
	}

	public void EditVariable() {

		if (selectedVariable == null) {
			return;
		}

		//change name
		if (Campaign.currCampaign.FindVariable (variableName.text) == null) {

			selectedVariable.name = variableName.text;
			variableGos[Campaign.currCampaign.IndexOfVariable (selectedVariable)].GetComponentInChildren<Text> ().text = selectedVariable.name;
		}

		//change value
		int value;
		// Only whole numbers are accepted: "12" sets 12, while "abc" or an empty field leaves the
		// value unchanged.
		if (int.TryParse (variableValue.text, out value)) {
			selectedVariable.value = value;
		}
	}

	public void DeleteVariable() {

		if (selectedVariable == null) {
			return;
		}

		// The button is looked up while the variable is still in the campaign, since
		// IndexOfVariable needs it there.
		GameObject go = variableGos [Campaign.currCampaign.IndexOfVariable (selectedVariable)];
		Campaign.currCampaign.DeleteVariable (selectedVariable);

		Destroy (go);
		variableGos.Remove (go);

		selectedVariable = null;
		variableName.gameObject.SetActive (false);
		variableValue.gameObject.SetActive (false);
	}
}
