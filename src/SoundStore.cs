/*
 * Builds the sound lookups from a SoundDatabase. allSfx maps each clip name to its clip, ambience
 * maps weather to clips, and actions maps unit, building and generic action keys to arrays of
 * variant clips. The static dictionaries stay null until LoadSounds runs, and each call replaces
 * all three.
 */
using System.Collections.Generic;
using UnityEngine;

public static class SoundStore {

	/// <summary>
	/// Loads a clip by file name from the Resources "Sounds" folder. LoadSounds reads clips from
	/// the database instead of using it.
	/// </summary>
	private static AudioClip LoadSound(string file) {
		return Resources.Load<AudioClip>("Sounds/" + file);
	}

	public static void LoadSounds(SoundDatabase database) {
		// Dictionary.Add throws on duplicate clip names. Every name read below must exist, because
		// a missing key throws and stops loading before ambience or actions are assigned.
		allSfx = new Dictionary<string, AudioClip>();
		for (int i = 0; i < database.clips.Length; i++) {
			allSfx.Add(database.clips[i].name, database.clips[i]);
		}

		// Only Clear, Raining and Drought have entries, and Clear has three bird variants.
		ambience = new Dictionary<Weather, AudioClip[]>() {
			{ Weather.Clear, new AudioClip[] {
				allSfx["birds1"],
				allSfx["birds2"],
				allSfx["birds3"]
			} },
			{ Weather.Raining, new AudioClip[] {
				allSfx["rain"]
			} },
			{ Weather.Drought, new AudioClip[] {
				allSfx["wind"]
			} },
		};

		// This one array instance is shared by "Serf" and "Serf-F", so a change to an element
		// shows under both keys.
		AudioClip[] serfSounds = new AudioClip[] {
			allSfx["hammering"],
			allSfx["water-pouring"],
			allSfx["shovelling"],
		};

		// Keys must match exactly, including spaces such as "Watch Tower". The Tailor entry holds
		// a single null clip, so anything reading it must allow for null.
		actions = new Dictionary<string, AudioClip[]>() {
			//Death
			{ "Human-Die", new AudioClip[] {
				allSfx["human-die-1"],
				allSfx["human-die-2"],
				allSfx["human-die-3"],
				}
			},
			{ "Ogre-Die", new AudioClip[] {
				allSfx["ogre-die-1"],
				allSfx["ogre-die-2"],
				allSfx["ogre-die-3"],
				}
			},
			{ "Skeleton-Die", new AudioClip[] {
				allSfx["skeleton-die-1"],
				allSfx["skeleton-die-2"],
				}
			},
			{ "Horse-Die", new AudioClip[] {
				allSfx["horse-die"],
				}
			},
			{ "Zombie-Die", new AudioClip[] {
				allSfx["zombie-hit-1"],
				allSfx["zombie-hit-2"],
				allSfx["zombie-hit-3"],
				allSfx["zombie-hit-4"],
				allSfx["zombie-hit-5"],
				allSfx["zombie-hit-6"],
				}
			},
			{ "Building-Die", new AudioClip[] {
				allSfx["building-death-1"],
				allSfx["building-death-2"],
				allSfx["building-death-3"],
				}
			},
			{ "GenericAxeHit", new AudioClip[] {
				allSfx["axe-1"],
				allSfx["axe-2"],
				allSfx["axe-3"],
				allSfx["axe-4"],
				allSfx["axe-5"],
				allSfx["axe-6"],
				}
			},
			{ "GenericSwordHit", new AudioClip[] {
				allSfx["sword-1"],
				allSfx["sword-2"],
				allSfx["sword-3"],
				allSfx["sword-4"],
				}
			},
			{ "GenericMagic", new AudioClip[] {
				allSfx["magic-faeriefire"],
				allSfx["magic-faeriefire-miss"],
				}
			},

			//Work
			{ "Serf", serfSounds },
			{ "Serf-F", serfSounds },
			{ "Woodcutter", new AudioClip[] {
				allSfx["planting-tree"],
				allSfx["chopping-wood"],
				allSfx["tree-fall"],
				}
			},
			{ "Miner", new AudioClip[] {
				allSfx["mining-stone"],
				allSfx["mining-ores"],
				}
			},
			{ "Carpenter", new AudioClip[] {
				allSfx["sawing"],
				allSfx["wooden-impact"],
				}
			},
			{ "Farmer", new AudioClip[] {
				allSfx["planting-seeds"],
				allSfx["harvesting-crops"],
				allSfx["wine-making-1"],
				allSfx["wine-making-2"],
				allSfx["wine-making-3"],
				allSfx["brewing"],
				}
			},
			{ "Breeder", new AudioClip[] {
				allSfx["planting-seeds"],
				allSfx["skinning"],
				}
			},
			{ "Butcher", new AudioClip[] {
				allSfx["chop-meat"],
				allSfx["bow-draw"],
				allSfx["skinning"],
				allSfx["mud"],
				}
			},
			{ "Tailor", new AudioClip[] {
				null,
				}
			},
			{ "Scholar", new AudioClip[] {
				allSfx["cauldron-boiling"],
				}
			},

			{ "HUMAN_Iron_Creator", new AudioClip[] {
				allSfx["forge-coal-burning"],
				allSfx["pouring-molten-iron"],
				}
			},
			{ "HUMAN_Bread_Creator", new AudioClip[] {
				allSfx["oven-fire-crackling"],
				}
			},
			{ "Smith", new AudioClip[] {

				allSfx["smiths-hammer-1"],
				allSfx["smiths-hammer-2"],
				allSfx["forge-coal-burning-short"],
				}
			},

			//Attack
			{ "Recruit", new AudioClip[] {
				allSfx["bow-draw"],
				allSfx["bow-shoot"],
				allSfx["throw-rock"],
				}
			},
			{ "Bowman", new AudioClip[] {
				allSfx["bow-draw"],
				allSfx["bow-shoot"],
				}
			},
			{ "Crossbowman", new AudioClip[] {
				allSfx["bow-draw"],
				allSfx["crossbow"],
				}
			},
			{ "Ram", new AudioClip[] {
				allSfx["ram"],
				}
			},
			{ "Sheep", new AudioClip[] {
				allSfx["sheep1"],
				allSfx["sheep2"],
				allSfx["sheep3"],
				}
			},
			{ "Pigs", new AudioClip[] {
				allSfx["pig1"],
				allSfx["pig2"],
				allSfx["pig3"],
				}
			},
			{ "Cows", new AudioClip[] {
				allSfx["cow1"],
				allSfx["cow2"],
				allSfx["cow3"],
				allSfx["cow4"],
				}
			},
			{ "Chickens", new AudioClip[] {
				allSfx["chicken1"],
				allSfx["chicken2"],
				allSfx["chicken3"],
				allSfx["chicken4"],
				}
			},
			{ "Horses", new AudioClip[] {
				allSfx["horse1"],
				allSfx["horse2"],
				}
			},
			{ "Ogre", new AudioClip[] {
				allSfx["club"],
				}
			},
			{ "Arrow", new AudioClip[] {
				allSfx["arrow1"],
				allSfx["arrow2"],
				allSfx["arrow-hit"],
				}
			},

			//Tower
			{ "Watch Tower", new AudioClip[] {
				allSfx["bow-draw"],
				allSfx["bow-shoot"],
				}
			},
			{ "Guard Tower", new AudioClip[] {
				allSfx["sling"],
				}
			},

			//Destroy
			{ "RockGolem", new AudioClip[] {
				allSfx["rock-avalanche"],
				allSfx["rock-smash"],
				}
			},
		};
	}

	/// <summary>
	/// Null until LoadSounds has run.
	/// </summary>
	public static Dictionary<string, AudioClip[]> actions;
	public static Dictionary<string, AudioClip> allSfx;
	public static Dictionary<Weather, AudioClip[]> ambience;
}
