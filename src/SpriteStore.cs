/*
 * Keeps three name-to-sprite maps for sprites, icons and portraits, each filled from a
 * SpriteDatabase. Each load runs only once, and later calls are ignored even with a different
 * database. Getters return null for unknown names, but every map is null until its load runs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class SpriteStore {


	private static Dictionary<string, Sprite> sprites;
	private static Dictionary<string, Sprite> icons;
	private static Dictionary<string, Sprite> portraits;

	/// <summary>
	/// Unlike getIcon and getPortrait, this has no null check on the name, and
	/// Dictionary.TryGetValue throws on a null key.
	/// </summary>
	public static Sprite getSprite(string sprite) {
		if (sprites.TryGetValue(sprite, out Sprite output)) {
			return output;
		}
		return null;
	}

	public static bool tryGetSprite(string sprite, out Sprite s) {
		return sprites.TryGetValue(sprite, out s);
	}

	public static Sprite getIcon(string sprite) {
		if (sprite == null) {
			return null;
		}

		if (icons.TryGetValue(sprite, out Sprite icon)) {
			return icon;
		}

		return null;
	}

	public static Sprite getPortrait(string sprite)
	{
		if (sprite == null)
		{
			return null;
		}

		if (portraits.TryGetValue(sprite, out Sprite icon))
		{
			return icon;
		}

		return null;
	}

	public static List<string> getPortraitNames()
	{
		return portraits.Keys.ToList();
	}

	public static void LoadPortraits(SpriteDatabase database)
	{
		// Once loaded, the map is kept as is.
		if (portraits != null) return;

		portraits = new Dictionary<string, Sprite>();

		for (int i = 0; i < database.sprites.Length; i++)
		{
			// Two sprites with the same name make Add throw partway through loading.
			portraits.Add(database.sprites[i].name, database.sprites[i]);
		}

	}


	public static void LoadIcons(SpriteDatabase database) {
		if (icons != null) return;

		icons = new Dictionary<string, Sprite>();

		for (int i = 0; i < database.sprites.Length; i++)
		{
			icons.Add(database.sprites[i].name, database.sprites[i]);
		}

	}

	public static void LoadSprites(SpriteDatabase database) {
		if (sprites != null) return;

		sprites = new Dictionary<string, Sprite>();

		for (int i = 0; i < database.sprites.Length; i++) {
			sprites.Add(database.sprites[i].name, database.sprites[i]);
		}

	}
}
