using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class TableKey : MonoBehaviour {
	//the key
	public string key;

	/// <summary>
	/// The text is set once, so changing key or the table afterwards leaves this label as it is.
	/// </summary>
	void Start() {
		SetValue();
	}

	//since most texts don't change later on it's
	// possible to just set it once at the start
	void SetValue() {
		string val;
		if(!string.IsNullOrEmpty(val = TextTable.getValue(key))) {
			Text text = GetComponent<Text>();
			if(text) {
				text.text = val;
				if(TextTable.specialFont != null) {
					text.font = TextTable.specialFont;
				}
			}
			else{
				Debug.LogError("TableKey \"" + key + "\": is missing text component");
			}
		}
		else{
			// The label keeps its existing text when the key has no value.
			Debug.LogWarning("TableKey \"" + key + "\": has an invalid key");
		}
	}
}
