// The player's hands and eyes: each typed line is one thing the player does, run between frames
// (call, click, text, key, hold, release, mouse, press, wait, show; see README).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Hands
{
	readonly TextWriter output;

	public Hands(TextWriter output) { this.output = output; }

	/// Does what the line says, then lets one frame pass (`wait N` lets N pass).
	public void Do(string line)
	{
		string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0 || words[0].StartsWith("#")) return;
		string rest = words.Length > 1 ? string.Join(" ", words.Skip(1)) : "";
		int frames = 1;
		try
		{
			switch (words[0])
			{
				case "call": Call(words[1], words.Skip(2).ToArray()); break;
				case "click": Click(rest); break;
				case "text": Type(words[1], string.Join(" ", words.Skip(2))); break;
				case "key": Input.Press(Key(words[1])); break;
				case "hold": Input.Hold(Key(words[1])); break;
				case "release": Input.Release(Key(words[1])); break;
				case "mouse": if (words.Length > 3) Hover(words[1], F(words[2]), F(words[3])); else Mouse(F(words[1]), F(words[2])); break;
				case "press": Press(words[1]); break;
				case "wait": frames = int.Parse(words[1]); break;
				case "show": Show(rest); frames = 0; break;
				default: output.WriteLine("? " + line); frames = 0; break;
			}
		}
		catch (Exception e)
		{
			output.WriteLine("! " + line + ": " + (e is TargetInvocationException t ? t.InnerException : e));
		}
		for (int i = 0; i < frames && !Player.QuitRequested; i++) Player.Frame();
	}

	static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
	static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

	/// A scene button whose listener is Type.Method: the method runs on that component of the scene, with the words parsed to its parameters.
	void Call(string target, string[] args)
	{
		int dot = target.LastIndexOf('.');
		Type type = typeof(World).Assembly.GetType(target.Substring(0, dot)) ?? throw new ArgumentException("no type " + target.Substring(0, dot));
		string name = target.Substring(dot + 1);
		MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
			.Where(m => m.Name == name && m.GetParameters().Count(p => !p.IsOptional) <= args.Length)
			.OrderByDescending(m => m.GetParameters().Length == args.Length).FirstOrDefault()
			?? throw new ArgumentException("no method " + target + " for " + args.Length + " arguments");
		object component = method.IsStatic ? null : Object.FindObjectsOfType(type, true).FirstOrDefault(o => ((Component)o).gameObject.activeInHierarchy)
			?? Object.FindObjectsOfType(type, true).FirstOrDefault() ?? throw new ArgumentException("no " + type.Name + " in the scene");
		ParameterInfo[] ps = method.GetParameters();
		object[] values = new object[ps.Length];
		for (int i = 0; i < ps.Length; i++)
		{
			if (i >= args.Length) { values[i] = ps[i].DefaultValue; continue; }
			string word = i == ps.Length - 1 && ps[i].ParameterType == typeof(string) ? string.Join(" ", args.Skip(i)) : args[i];
			values[i] = Parse(word, ps[i].ParameterType);
		}
		object result = method.Invoke(component, values);
		if (result is IEnumerator routine) ((MonoBehaviour)component).StartCoroutine(routine);
	}

	static object Parse(string word, Type type)
	{
		if (type == typeof(string)) return word;
		if (type.IsEnum) return Enum.Parse(type, word, true);
		if (type == typeof(GameObject)) return Find(word, true) ?? throw new ArgumentException("no object " + word);
		if (typeof(Component).IsAssignableFrom(type))
			return Find(word, true)?.GetComponent(type) ?? throw new ArgumentException("no " + type.Name + " on " + word);
		return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
	}

	/// The active object of that name, else (with includeInactive) any of that name, else a button showing that text;
	/// of several, the nth (from 1) in the order `show` lists them.
	static GameObject Find(string name, bool includeInactive = false, int nth = 1)
	{
		var all = Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).ToList();
		GameObject Pick(Func<GameObject, bool> match) => all.Where(match).OrderBy(g => Order(g.transform), StringComparer.Ordinal).Skip(nth - 1).FirstOrDefault();
		return Pick(g => g.name == name && g.activeInHierarchy)
			?? (includeInactive ? all.FirstOrDefault(g => g.name == name) : null)
			?? Pick(g => g.activeInHierarchy && g.GetComponent<Selectable>() != null
				&& g.GetComponentsInChildren<Text>().Any(t => t.text == name || t.text.StartsWith(name + " (")));
	}

	/// Where an object stands: the sibling indices from its root down.
	static string Order(Transform t) => (t.parent == null ? "" : Order(t.parent)) + "/" + t.GetSiblingIndex().ToString("D5");

	/// `click Name [#n] [left|right|middle]`: the nth object of that name, clicked with that mouse button (left unless said).
	void Click(string line)
	{
		var words = line.Split(' ').ToList();
		int button = Array.IndexOf(new[] { "left", "right", "middle" }, words[^1]);
		if (button >= 0 && words.Count > 1) words.RemoveAt(words.Count - 1); else button = 0;
		int nth = 1;
		if (words.Count > 1 && words[^1].StartsWith("#") && int.TryParse(words[^1].Substring(1), out nth)) words.RemoveAt(words.Count - 1); else nth = 1;
		string name = string.Join(" ", words);
		GameObject go = Find(name, false, nth) ?? throw new ArgumentException("no active object " + line);
		var data = new PointerEventData(EventSystem.current) { pointerId = -1 - button };
		var handlers = go.GetComponents<IPointerClickHandler>();
		foreach (var h in handlers) h.OnPointerClick(data);
		if (handlers.Length == 0)
			foreach (var h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
	}

	/// Typing into an InputField; on a Slider or Dropdown, the value the player drags or picks.
	void Type(string name, string words)
	{
		GameObject go = Find(name) ?? throw new ArgumentException("no active object " + name);
		// A control the player can't use takes nothing (as the game-speed dropdown in its cooldown).
		if (go.TryGetComponent(out Selectable selectable) && !selectable.IsInteractable()) return;
		if (go.TryGetComponent(out InputField field)) field.text = words;
		else if (go.TryGetComponent(out Slider slider)) slider.value = F(words);
		else if (go.TryGetComponent(out Dropdown dropdown)) dropdown.value = int.Parse(words);
		else throw new ArgumentException(name + " takes no text");
	}

	void Mouse(float x, float y)
	{
		Camera cam = Camera.main;
		Input.mousePosition = cam != null ? cam.WorldToScreenPoint(new Vector3(x, y, 0)) : new Vector3(x, y, 0);
		Enter(null);
	}

	GameObject hovered;

	/// The pointer onto a UI object, at (fx, fy) of its rectangle from its lower-left corner (the object taken to sit at the
	/// screen's lower-left corner, sized in the game's 1366 x 768 reference pixels): the event system reports the pointer over the UI.
	void Hover(string name, float fx, float fy)
	{
		GameObject go = Find(name) ?? throw new ArgumentException("no active object " + name);
		Rect r = go.transform is RectTransform rt ? rt.rect : new Rect(0, 0, 0, 0);
		Input.mousePosition = new Vector3(fx * r.width * Screen.width / 1366f, fy * r.height * Screen.height / 768f, 0);
		Enter(go);
	}

	/// Pointer-exit on the object the pointer leaves, pointer-enter on the one it comes onto.
	void Enter(GameObject go)
	{
		if (EventSystem.current != null) EventSystem.current.pointerOverGameObject = go != null;
		if (go == hovered) return;
		var data = new PointerEventData(EventSystem.current) { pointerId = -1 };
		if (hovered != null) foreach (var h in hovered.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
		hovered = go;
		if (go != null) foreach (var h in go.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
	}

	static void Press(string button)
	{
		EventSystem.current?.SetSelectedGameObject(null);
		Input.Press(button == "right" ? KeyCode.Mouse1 : button == "middle" ? KeyCode.Mouse2 : KeyCode.Mouse0);
	}

	/// What the player sees of an object: active state, position, texts and sprites of it and its children.
	void Show(string name)
	{
		int dot = name.LastIndexOf('.');
		FieldInfo table = dot > 0 ? typeof(World).Assembly.GetType(name.Substring(0, dot))?.GetField(name.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
		if (table != null)
		{
			object value = table.GetValue(null);
			output.WriteLine(name + ": " + (value is ICollection c ? c.Count + " entries" : value ?? "null"));
			return;
		}
		GameObject go = Find(name, true);
		if (go == null) { output.WriteLine(name + ": not there"); return; }
		Describe(go, 0);
	}

	void Describe(GameObject go, int depth)
	{
		var parts = new System.Collections.Generic.List<string> { new string(' ', depth * 2) + go.name, go.activeSelf ? "active" : "inactive" };
		Vector3 p = go.transform.position;
		parts.Add(string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", p.x, p.y));
		if (go.TryGetComponent(out Text text) && !string.IsNullOrEmpty(text.text)) parts.Add("\"" + text.text + "\"");
		if (go.TryGetComponent(out InputField input)) parts.Add("input \"" + input.text + "\"");
		if (go.TryGetComponent(out Image image) && image.sprite != null) parts.Add("sprite " + image.sprite.name);
		if (go.TryGetComponent(out SpriteRenderer sr) && sr.sprite != null) parts.Add("sprite " + sr.sprite.name);
		if (go.TryGetComponent(out Toggle toggle)) parts.Add(toggle.isOn ? "on" : "off");
		if (go.TryGetComponent(out Slider slider)) parts.Add("value " + slider.value.ToString(CultureInfo.InvariantCulture));
		if (go.TryGetComponent(out Dropdown dd) && dd.options.Count > 0) parts.Add("option " + dd.value + " \"" + dd.options[dd.value].text + "\"");
		if (go.TryGetComponent(out Selectable sel) && !sel.interactable) parts.Add("not interactable");
		output.WriteLine(string.Join(" ", parts));
		if (go.activeSelf || depth == 0)
			foreach (Transform child in go.transform) Describe(child.gameObject, depth + 1);
	}
}
