// Stand-in for UnityEngine.UI.Selectable, Button, Toggle, ToggleGroup, Dropdown, InputField and Slider (Unity UI):
// hold their state and fire their events, draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour
	{
		public bool interactable = true;

		public virtual bool IsInteractable() => interactable;

		/// <summary>Makes this the current event system's selected object.</summary>
		public virtual void Select()
		{
			if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
		}
	}

	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		/// <summary>A left click calls onClick when the button is active and interactable.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.pointerId == -1 && IsActive() && IsInteractable()) onClick.Invoke();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		public ToggleEvent onValueChanged = new ToggleEvent();

		bool on;
		ToggleGroup grouping;

		/// <summary>The group this toggle belongs to, as a scene sets it.</summary>
		public ToggleGroup group
		{
			get => grouping;
			set
			{
				if (grouping != null) grouping.toggles.Remove(this);
				grouping = value;
				if (value != null && !value.toggles.Contains(this)) value.toggles.Add(this);
			}
		}

		/// <summary>Setting a different value fires onValueChanged with it.</summary>
		public bool isOn
		{
			get => on;
			set => Set(value, true);
		}

		public void SetIsOnWithoutNotify(bool value) => Set(value, false);

		/// <summary>
		/// In an active group, turning on turns the group's other active toggles off first, and the last
		/// toggle on stays on unless the group allows none.
		/// </summary>
		void Set(bool value, bool notify)
		{
			if (on == value) return;
			bool grouped = grouping != null && grouping.isActiveAndEnabled && IsActive();
			if (!value && grouped && !grouping.allowSwitchOff && !grouping.Others(this).Exists(t => t.on)) return;
			on = value;
			if (value && grouped)
				foreach (Toggle other in grouping.Others(this)) other.Set(false, notify);
			if (notify) onValueChanged.Invoke(on);
		}

		/// <summary>A left click flips isOn when the toggle is active and interactable.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.pointerId == -1 && IsActive() && IsInteractable()) isOn = !isOn;
		}
	}

	/// <summary>Keeps at most one of its toggles on, and one always on unless allowSwitchOff.</summary>
	public class ToggleGroup : UIBehaviour
	{
		public bool allowSwitchOff;
		internal List<Toggle> toggles = new List<Toggle>();

		internal List<Toggle> Others(Toggle toggle)
			=> toggles.FindAll(t => t != null && t != toggle && t.group == this && t.IsActive());
	}

	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public string text;

			public OptionData() { }
			public OptionData(string text) { this.text = text; }
		}

		[Serializable]
		public class DropdownEvent : UnityEvent<int> { }

		public DropdownEvent onValueChanged = new DropdownEvent();

		/// <summary>The Text showing the chosen option's text, when the dropdown has one.</summary>
		public Text captionText;

		public List<OptionData> options = new List<OptionData>();

		int selected;

		/// <summary>The chosen option's index, kept within the options; setting a different one fires onValueChanged.</summary>
		public int value
		{
			get => selected;
			set => Set(value, true);
		}

		public void SetValueWithoutNotify(int input) => Set(input, false);

		void Set(int input, bool notify)
		{
			input = Math.Max(0, Math.Min(input, options.Count - 1));
			if (input == selected) return;
			selected = input;
			RefreshShownValue();
			if (notify) onValueChanged.Invoke(selected);
		}

		public void AddOptions(List<string> texts)
		{
			foreach (string t in texts) options.Add(new OptionData(t));
			RefreshShownValue();
		}

		/// <summary>Removes every option; the value goes back to 0 without an event.</summary>
		public void ClearOptions()
		{
			options.Clear();
			selected = 0;
			RefreshShownValue();
		}

		/// <summary>Shows the chosen option's text in captionText.</summary>
		public void RefreshShownValue()
		{
			if (captionText != null)
				captionText.text = selected < options.Count ? options[selected].text : "";
		}
	}

	public class InputField : Selectable
	{
		public enum ContentType { Standard, IntegerNumber, DecimalNumber }

		public ContentType contentType = ContentType.Standard;

		string value = "";

		/// <summary>The text; for number fields, characters a number can't hold are dropped, as typing would.</summary>
		public string text
		{
			get => value;
			set => this.value = Validate(value ?? "");
		}

		string Validate(string input)
		{
			if (contentType == ContentType.Standard) return input;
			var kept = new System.Text.StringBuilder();
			foreach (char c in input)
			{
				bool ok = char.IsDigit(c) && c < 128
					|| c == '-' && kept.Length == 0
					|| c == '.' && contentType == ContentType.DecimalNumber && kept.ToString().IndexOf('.') < 0;
				if (ok) kept.Append(c);
			}
			return kept.ToString();
		}

		/// <summary>Puts the field in editing mode: it becomes the selected object.</summary>
		public void ActivateInputField()
		{
			if (IsActive() && IsInteractable()) Select();
		}

		/// <summary>Ends editing; the field stays the selected object until something else is selected (as in Unity).</summary>
		public void DeactivateInputField() { }
	}

	public class Slider : Selectable
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float> { }

		public SliderEvent onValueChanged = new SliderEvent();

		float min, max = 1f, current;

		public float minValue
		{
			get => min;
			set { min = value; Set(current, true); }
		}

		public float maxValue
		{
			get => max;
			set { max = value; Set(current, true); }
		}

		/// <summary>Kept within minValue..maxValue; setting a different value fires onValueChanged.</summary>
		public float value
		{
			get => current;
			set => Set(value, true);
		}

		public void SetValueWithoutNotify(float input) => Set(input, false);

		void Set(float input, bool notify)
		{
			input = Mathf.Clamp(input, min, max);
			if (input == current) return;
			current = input;
			if (notify) onValueChanged.Invoke(current);
		}
	}
}
