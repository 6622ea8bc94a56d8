using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static animation lookups, filled once from the four animation SpriteDatabases (units, generic,
/// crops, trees). Every sprite in them is one frame, named "{object}_{animation}_{frame}", for
/// example "Peasant_Walk_NE_0", "Fire_default_2", "Tree_3_2_0" or "Sheep_0-3_1". The name is read
/// from the right: the last part is the frame number, the part before it the animation, which also
/// takes the part before that when it is a Direction ("Walk_NE"); the rest is the object, which may
/// hold underscores itself ("Tree_3"). Frames play in the order of their numbers.
/// A frame may carry triggers after '@', each a name with an optional int parameter, as in
/// "Woodcutter_Work_NE_3@PlaySound=1@PauseFor=10"; they fire when that frame shows.
/// Lookups before LoadAll has run find nothing.
/// </summary>
public static class AnimationStore {

	private const float framesPerSecond = 10f;

	/// <summary>
	/// Object name to its animations, "default" first, the others in database order.
	/// </summary>
	private static Dictionary<string, SpriteAnimator.Animation[]> animations;

	/// <summary>
	/// Actions that play once and stay on their last frame: a corpse, a birth, one swing per attack
	/// (Unit sets Attack again at each attack).
	/// </summary>
	private static readonly HashSet<string> playedOnce = new HashSet<string>() {
		"Death",
		"Birth",
		"Attack",
		"AttackAlt",
	};

	private static readonly string[] straightDirections = { "N", "E", "S", "W" };
	private static readonly string[] diagonalDirections = { "NE", "SE", "SW", "NW" };

	private class AnimationBuilder {
		public string name;
		public SortedDictionary<int, Sprite> frames = new SortedDictionary<int, Sprite>();
		public List<SpriteAnimator.AnimationTrigger> triggers = new List<SpriteAnimator.AnimationTrigger>();
	}

	/// <summary>
	/// Only the first call loads, as with the sprite loaders. Animations of one object may be spread
	/// over several databases. Sprites whose names don't fit the pattern are skipped with a warning.
	/// </summary>
	public static void LoadAll(SpriteDatabase units, SpriteDatabase generic, SpriteDatabase crops, SpriteDatabase trees) {
		if (animations != null) return;

		Dictionary<string, List<AnimationBuilder>> objects = new Dictionary<string, List<AnimationBuilder>>();
		foreach (SpriteDatabase database in new SpriteDatabase[] { units, generic, crops, trees }) {
			if (database == null || database.sprites == null) {
				continue;
			}
			for (int i = 0; i < database.sprites.Length; i++) {
				AddFrame(objects, database.sprites[i]);
			}
		}

		animations = new Dictionary<string, SpriteAnimator.Animation[]>();
		foreach (KeyValuePair<string, List<AnimationBuilder>> pair in objects) {
			List<SpriteAnimator.Animation> list = new List<SpriteAnimator.Animation>();
			foreach (AnimationBuilder builder in pair.Value) {
				SpriteAnimator.Animation animation = Build(builder);
				if (animation.name == "default") {
					list.Insert(0, animation);
				} else {
					list.Add(animation);
				}
			}
			animations.Add(pair.Key, list.ToArray());
		}
	}

	private static void AddFrame(Dictionary<string, List<AnimationBuilder>> objects, Sprite sprite) {
		if (sprite == null || string.IsNullOrEmpty(sprite.name)) {
			return;
		}

		string[] sections = sprite.name.Split('@');
		string[] parts = sections[0].Split('_');
		int frame;
		// At least object, animation and frame.
		if (parts.Length < 3 || !int.TryParse(parts[parts.Length - 1], out frame) || frame < 0) {
			Debug.LogWarning("Animation frame has no object, animation or frame number: " + sprite.name);
			return;
		}

		int animationStart = parts.Length - 2;
		if (parts.Length >= 4 && System.Enum.IsDefined(typeof(Direction), parts[parts.Length - 2])) {
			animationStart = parts.Length - 3;
		}
		string objectName = string.Join("_", parts, 0, animationStart);
		string animationName = string.Join("_", parts, animationStart, parts.Length - 1 - animationStart);
		if (objectName.Length == 0 || parts[animationStart].Length == 0) {
			Debug.LogWarning("Animation frame has no object, animation or frame number: " + sprite.name);
			return;
		}

		if (!objects.TryGetValue(objectName, out List<AnimationBuilder> list)) {
			list = new List<AnimationBuilder>();
			objects.Add(objectName, list);
		}
		AnimationBuilder builder = list.Find(b => b.name == animationName);
		if (builder == null) {
			builder = new AnimationBuilder() { name = animationName };
			list.Add(builder);
		}
		if (builder.frames.ContainsKey(frame)) {
			Debug.LogWarning("Animation frame given twice, the first is kept: " + sprite.name);
			return;
		}
		builder.frames.Add(frame, sprite);

		// Trigger frames hold the frame number for now; Build turns them into indices.
		for (int i = 1; i < sections.Length; i++) {
			string[] trigger = sections[i].Split('=');
			int parameter = 0;
			if (trigger[0].Length == 0 || trigger.Length > 2 || (trigger.Length == 2 && !int.TryParse(trigger[1], out parameter))) {
				Debug.LogWarning("Animation trigger not understood: " + sprite.name);
				continue;
			}
			builder.triggers.Add(new SpriteAnimator.AnimationTrigger(trigger[0], frame, parameter));
		}
	}

	/// <summary>
	/// A WorkStart animation is played once before Work; it ends with OnWorkStart, which lets
	/// UnitGraphics go on to the Work animation.
	/// </summary>
	private static SpriteAnimator.Animation Build(AnimationBuilder builder) {
		Sprite[] frames = new Sprite[builder.frames.Count];
		Dictionary<int, int> indexOfFrame = new Dictionary<int, int>();
		int index = 0;
		foreach (KeyValuePair<int, Sprite> pair in builder.frames) {
			indexOfFrame.Add(pair.Key, index);
			frames[index] = pair.Value;
			index++;
		}

		List<SpriteAnimator.AnimationTrigger> triggers = new List<SpriteAnimator.AnimationTrigger>();
		foreach (SpriteAnimator.AnimationTrigger trigger in builder.triggers) {
			triggers.Add(new SpriteAnimator.AnimationTrigger(trigger.name, indexOfFrame[trigger.frame], trigger.parameter));
		}
		if (builder.name.StartsWith("WorkStart") && !triggers.Exists(t => t.name == "OnWorkStart")) {
			triggers.Add(new SpriteAnimator.AnimationTrigger("OnWorkStart", frames.Length - 1));
		}

		// Animations without triggers keep null, which the callers test for.
		return new SpriteAnimator.Animation(builder.name, framesPerSecond, frames, triggers.Count > 0 ? triggers.ToArray() : null);
	}

	/// <summary>
	/// All animations of an object (a unit, building or doodad sprite, an effect, weather or buff
	/// name), or null when it has none.
	/// </summary>
	public static SpriteAnimator.Animation[] getAnimation(string name) {
		if (tryGetAnimation(name, out SpriteAnimator.Animation[] output)) {
			return output;
		}
		return null;
	}

	public static bool tryGetAnimation(string name, out SpriteAnimator.Animation[] anims) {
		if (name == null || animations == null) {
			anims = null;
			return false;
		}
		return animations.TryGetValue(name, out anims);
	}

	public static bool animationExists(string name) {
		return name != null && animations != null && animations.ContainsKey(name);
	}

	/// <summary>
	/// Whether an action (a bare name such as "Walk" or "Death", no direction) repeats. Actions not
	/// known to play once get defaultValue.
	/// </summary>
	public static bool IsLooping(string animation, bool defaultValue = true) {
		if (animation != null && playedOnce.Contains(animation)) {
			return false;
		}
		return defaultValue;
	}

	/// <summary>
	/// True when the sprite has the animation under its bare name and in no direction, so it is
	/// played as it is rather than as "{animation}_{direction}".
	/// </summary>
	public static bool IsUnidirectional(string sprite, string animation = "Walk") {
		SpriteAnimator.Animation[] anims = getAnimation(sprite);
		if (anims == null || Find(anims, animation) == null) {
			return false;
		}
		for (int i = 0; i < straightDirections.Length; i++) {
			if (Find(anims, animation + "_" + straightDirections[i]) != null || Find(anims, animation + "_" + diagonalDirections[i]) != null) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True when the unit type's animation is drawn only for NE, SE, SW and NW, so N, E, S and W
	/// borrow a neighbouring diagonal. The type is looked up through its prototype's sprite.
	/// </summary>
	public static bool IsNonDiagonal(string type, string animation) {
		string sprite = type;
		if (type != null && Prototypes.unitPrototypes != null && Prototypes.unitPrototypes.TryGetValue(type, out UnitPrototype prototype)) {
			sprite = prototype.sprite;
		}
		SpriteAnimator.Animation[] anims = getAnimation(sprite);
		if (anims == null) {
			return false;
		}
		bool hasDiagonal = false;
		for (int i = 0; i < straightDirections.Length; i++) {
			if (Find(anims, animation + "_" + straightDirections[i]) != null) {
				return false;
			}
			hasDiagonal |= Find(anims, animation + "_" + diagonalDirections[i]) != null;
		}
		return hasDiagonal;
	}

	private static SpriteAnimator.Animation Find(SpriteAnimator.Animation[] anims, string name) {
		for (int i = 0; i < anims.Length; i++) {
			if (anims[i].name == name) {
				return anims[i];
			}
		}
		return null;
	}
}
