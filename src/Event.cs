/*
 * An Event is a name plus a list of choices, and each choice's function string selects its
 * behaviour. For a choice, Initiliaze first rolls the random targets and returns them as tiles,
 * per-entry strings and units. EnableChoice decides whether the faction may pick the choice.
 * Trigger then takes the cost from the capitol and calls, by reflection, the private method whose
 * name equals function, passing it those same outputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Event {

	[System.Serializable]
	public class Choice {
		public Choice(string function, Ware requiredWare, short cost, List<ProbabilityItem<string>> randomizedItems, int[] values, bool isPositive, Character.Trait.Function requiredTrait) {
			this.function = function;
			this.requiredWare = requiredWare;
			this.cost = cost;
			this.randomizedItems = randomizedItems;
			this.values = values;
			this.isPositive = isPositive;
			this.requiredTrait = requiredTrait;
		}

		/// <summary>
		/// The same string picks the branch in Initiliaze and the method that Trigger invokes. A
		/// name with no matching method still has its cost deducted, and then nothing else happens.
		/// </summary>
		private string function;
		public Ware requiredWare;
		public short cost;
		private List<ProbabilityItem<string>> randomizedItems;
		/// <summary>
		/// The meaning of each entry depends on function. Spawn functions read indices 0 to 3,
		/// SpreadDisease reads 0 to 3, and ModifyPlayerSatisfaction reads 0 and 1.
		/// </summary>
		private int[] values;
		public bool isPositive;
		private Character.Trait.Function requiredTrait;

		/// <summary>
		/// Rejects nine classifications, buildings that are already burning, and buildings that are
		/// not complete.
		/// </summary>
		private bool CanBeSetOnFire(Building b) {
			return b.classification != BuildingClass.Well && b.classification != BuildingClass.BuildableGarrison && b.classification != BuildingClass.Stonecutters && b.classification != BuildingClass.Woodcutters && b.classification != BuildingClass.Decoration && b.classification != BuildingClass.None && b.classification != BuildingClass.Gate && b.classification != BuildingClass.CropFarm && b.classification != BuildingClass.Fishery && !b.IsOnFire() && b.complete;
		}

		/// <summary>
		/// Every path assigns all three out values, and a null output means there is nothing to act
		/// on. The rolls happen here, not in Trigger, so the outputs must be kept and passed on
		/// unchanged.
		/// </summary>
		public void Initiliaze(Faction faction, out List<Tile> tiles, out string[] stringValues, out Unit[] units) {
			//Initialize spawning functions
			if (function.Contains("Spawn")) {
				if (faction.signpost == null) {
					stringValues = null;
					tiles = null;
					units = null;
					return;
				}

				// Four entries are needed because indices 2 and 3 are read here and indices 0 and
				// 1 are read later by SpawnUnits.
				if (values.Length < 4) {
					stringValues = null;
					tiles = null;
					units = null;
					return;
				}

				// The int overload of Random.Range excludes its maximum, so values 2 and 5 request
				// 2, 3 or 4 tiles. One random item name is then drawn for each tile that FindTiles
				// actually returns.
				tiles = Misc.FindTiles(faction.signpost.tile, UnityEngine.Random.Range(values[2], values[3]));
				stringValues = new string[tiles.Count];

				for (int i = 0; i < stringValues.Length; i++) {
					stringValues[i] = WeightedProbability.GetRandomItem(randomizedItems);
				}

				units = null;
			} else if (function == "SpreadDisease") {
				tiles = null;

				List<Unit> filteredUnits = new List<Unit>();
				// Only AI-controlled units that need food and are not already diseased can be
				// chosen.
				faction.myUnits.Iterate(delegate (Unit u) {
					if (u.RequiresFood() && u.IsAIControlled() && !u.HasModifier(ModifierType.Disease)) {
						filteredUnits.Add(u);
					}
				});

				if (filteredUnits.Count == 0) {
					stringValues = null;
					units = null;
					return;
				}

				// The two values are percents. For example, 10 and 30 roll 10 to 29, which becomes
				// a fraction of 0.10 to 0.29 passed to the sampler.
				List<Unit> selectedUnits = Misc.SelectionSampling<Unit>(filteredUnits, UnityEngine.Random.Range(values[0], values[1]) / 100f);
				if (selectedUnits.Count == 0) {
					stringValues = null;
					units = null;
					return;
				}

				units = selectedUnits.ToArray();
				stringValues = new string[units.Length];

				for (int i = 0; i < stringValues.Length; i++) {
					// Immune units keep a null entry so that stringValues stays index-aligned with
					// units. SpreadDisease skips null entries.
					if (units[i].HasModifier(ModifierType.MagicImmunity)) {
						stringValues[i] = null;
					} else {
						// A homeless unit has hygiene 0. Otherwise the score is the base hygiene
						// of its home's class, plus 0.24 when the home's mode is above zero.
						float hygieneScore = 0f;
						if (units[i].home != null) {
							hygieneScore = Constants.GetBaseHygiene(units[i].home.classification);

							if (units[i].home.mode > 0) {
								hygieneScore += 0.24f;
							}
						}

						// The cap lets a roll close to 1 still reach zero, so no unit is fully
						// protected.
						if(hygieneScore >= 0.99f) {
							hygieneScore = 0.99f;
						}

						// Example with hygiene 0.5: a roll of 0.95 gives 0.45, which is severe;
						// 0.7 gives 0.2, which is mild; 0.3 gives a negative score and no disease.
						float diseaseScore = UnityEngine.Random.value - hygieneScore;

						if (diseaseScore < 0f) {
							stringValues[i] = null;
						} else if (diseaseScore >= 0.4f) {
							stringValues[i] = "Severe_Disease";
						} else {
							stringValues[i] = "Mild_Disease";
						}
					}
				}

			} else if (function == "TownFire") {
				units = null;
				stringValues = null;

				List<Building> filteredBuildings = new List<Building>();
				faction.myBuildings.Iterate(delegate (Building b) {
					if (CanBeSetOnFire(b)) {
						filteredBuildings.Add(b);
					}
				});

				if (filteredBuildings.Count == 0) {
					tiles = null;
					return;
				}

				Queue<Tile> tilesQueue = new Queue<Tile>();
				// The exclusive maximum makes every index from 0 to Count-1 possible.
				Building selectedBuilding = filteredBuildings[UnityEngine.Random.Range(0, filteredBuildings.Count)];
				tilesQueue.Enqueue(selectedBuilding.outsideTile);
				for (int i = 0; i < selectedBuilding.border.Length; i++) tilesQueue.Enqueue(selectedBuilding.border[i]);
				// The list is emptied here so it can be reused to collect the neighbouring
				// buildings.
				filteredBuildings.Clear();

				// The radius search is seeded from the building's outside tile and every border
				// tile. A building covering several tiles in range is added only once.
				List<Tile> effectRadius = Misc.GetAppealRadius(3, tilesQueue);
				for (int i = 0; i < effectRadius.Count; i++) {
					if (effectRadius[i].building != null && CanBeSetOnFire(effectRadius[i].building) && !filteredBuildings.Contains(effectRadius[i].building)) {
						filteredBuildings.Add(effectRadius[i].building);
					}
				}

				// The chosen building comes first, followed by each neighbour that can burn.
				// TownFire raises the fire on all of them.
				tiles = new List<Tile>() { selectedBuilding.tile };
				for (int i = 0; i < filteredBuildings.Count; i++) tiles.Add(filteredBuildings[i].tile);
			} else if (function == "Thief") {
				units = null;
				stringValues = null;
				tiles = null;
				// The faction must own at least two buildings for a theft to happen.
				if (faction.myBuildings.Count() <= 1) {
					return;
				}

				List<ProbabilityItem<Building>> filteredBuildings = new List<ProbabilityItem<Building>>();

				faction.myBuildings.Iterate(delegate (Building b) {
					if (b.complete && b.classification != BuildingClass.Well && b.HasAnyWares()) {
						// Each candidate is weighted by the steal probability of its
						// classification.
						WeightedProbability.AddNewProbability(filteredBuildings, b, Constants.GetThiefStealProbability(b.classification));
					}
				});

				if (filteredBuildings.Count == 0) {
					return;
				}

				Building selectedBuilding = WeightedProbability.GetRandomItem(filteredBuildings);
				tiles = new List<Tile>() { selectedBuilding.tile };
				// The wares are flattened into name/amount pairs, so {Wood: 5} becomes ["Wood",
				// "5"]. If no wares are returned, stringValues stays null and Thief does nothing.
				Dictionary<Ware, int> wares = Transporter.GetStolenWares(selectedBuilding);
				if (wares != null && wares.Count > 0) {
					stringValues = new string[wares.Count * 2];
					int i = 0;
					foreach (Ware w in wares.Keys) {
						stringValues[i] = w.ToString();
						stringValues[i + 1] = wares[w].ToString();
						i += 2;
					}
				}

			} else {
				tiles = null;
				stringValues = null;
				units = null;
			}
		}

		public bool EnableChoice(Faction faction) {
			// The check compares the capitol's stock with cost. For example, a cost of 10 with 7
			// in stock disables the choice. Having no capitol also disables it.
			if (requiredWare != Ware.NONE) {
				Building capitol = faction.myBuildings.Capitol;
				if (capitol == null || capitol.GetWareCount(requiredWare) < cost) return false;
			}

			switch (requiredTrait) {
				// This trait is not looked up on the character. Instead, the choice is enabled
				// when the faction owns a building of type civilization + "_Gallows".
				case Character.Trait.Function.Diplomacy_cost:
					return (faction.myBuildings.FirstOrDefault(b => b.Type == faction.civilization + "_Gallows") != null);
				case Character.Trait.Function.NONE:
					return true;
				default:
					return faction.character.HasTrait(requiredTrait);
			}
		}

		//Trigger the event after its selected
		public void Trigger(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {
			// The cost is paid before the function runs. If there is no capitol, the whole trigger
			// is skipped, including the function.
			if (requiredWare != Ware.NONE) {
				if (faction.myBuildings.Capitol == null) {
					return;
				}

				faction.myBuildings.Capitol.AddWare(requiredWare, -this.cost);
			}

			// The lookup finds non-public instance methods only. The argument array matches the
			// four-parameter signature that every handler below shares.
			GetType().GetMethod(function, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(this, new object[] { faction, tiles, stringValues, units });
		}

		private void SpawnUnits(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {
			if (faction.signpost == null) {
				Debug.LogError(faction.Id + " " + function + ": has no signpost");
				return;
			}

			// The tiles and the per-tile names from Initiliaze are passed on, together with
			// values[0] and values[1].
			faction.signpost.SpawnUnits(tiles, stringValues, values[0], values[1]);
		}

		private void AcceptRefugees(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {
			// Two buffs are added under the same name. The first is a -1 Satisfaction modifier
			// with values[0] as its third argument, and the second is a 100 Refugees modifier with
			// values[1].
			faction.AddBuff(this.function, new List<Modifier>() { new Modifier(-1, ModifierType.Satisfaction) }, (ushort)values[0]);
			faction.AddBuff(this.function, new List<Modifier>() { new Modifier(100, ModifierType.Refugees) }, (ushort)values[1]);
		}

		private void ModifyPlayerSatisfaction(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {
			// values[1] becomes the satisfaction amount and values[0] the buff's third argument.
			faction.AddBuff(this.function, new List<Modifier>() { new Modifier((short)values[1], ModifierType.Satisfaction) }, (ushort)values[0]);
		}

		private void SpreadDisease(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {
			if (units == null) {
				return;
			}

			for (int i = 0; i < units.Length; i++) {
				// Units that died since Initiliaze are skipped, and so are units given a null
				// entry there. values[2] and values[3] are passed as the buff's arguments.
				if (units[i].State != State.Dead && stringValues[i] != null) {
					units[i].AddBuff(stringValues[i], (ushort)values[2], (ushort)values[3]);
				}
			}
		}

		private void TownFire(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {
			if (tiles == null) return;

			// Starting as true for a faction that is not local suppresses the message. The local
			// faction receives one notification, for the first building found still standing.
			bool sendMessage = Faction.LocalFaction != faction;
			for (int i = 0; i < tiles.Count; i++) {
				if (tiles[i].building != null) {
					// A listed tile whose building is gone by trigger time is skipped.
					tiles[i].building.ChangeFireSeverity(50);
					if (!sendMessage) {
						sendMessage = true;
						World.me.SendGenericNotification(TextTable.getValue("FireNotification")?.Replace("<X>", TextTable.getValue(tiles[i].building.Type)?.ToLower()), null, tiles[i]);
					}
				}
			}
		}

		private void Thief(Faction faction, List<Tile> tiles, string[] stringValues, Unit[] units) {

			if (tiles == null || stringValues == null) {
				return;
			}

			// The burglar belongs to the neutral hostile faction and appears on the robbed
			// building's tile.
			Unit thief = World.me.CreateUnit(Faction.NeutralHostile, faction.civilization + "_Burglar", tiles[0]);
			Dictionary<Ware, int> wares = new Dictionary<Ware, int>();
			// Pairs that fail to parse as a ware and a short are dropped rather than failing the
			// theft.
			for (int i = 0; i < stringValues.Length; i+=2) {
				if(Enum.TryParse(stringValues[i], out Ware result) && Int16.TryParse(stringValues[i + 1], out short ammount)) {
					wares.Add(result, ammount);
				}
			}
			thief.GetComponent<Transporter>().TakeStolenWares(thief, wares);


			// With a signpost the thief simply walks there. Otherwise it has to find its own way
			// off the map.
			if (faction.signpost != null) {
				thief.MoveTo(faction.signpost.tile, false, "CarryLoot");
			} else {
				// The candidates are walkable tiles with edges on all four map borders, within
				// distance 2178, queued by distance so the nearest is tried first.
				Priority_Queue.SimplePriorityQueue<Tile, int> destinations = new Priority_Queue.SimplePriorityQueue<Tile, int>();
				for (int i = 0; i < World.me.width; i++) {
					Tile tile = World.me.GetTile(i, 0);
					if (tile.MovementCost != 0 && tile.edges != null && tile.edges.Count != 0) {
						int fcost = thief.tile.DistanceTo(tile); if (fcost <= 2178)
							destinations.Enqueue(tile, fcost);
					}

					tile = World.me.GetTile(i, World.me.height - 1);
					if (tile.MovementCost != 0 && tile.edges != null && tile.edges.Count != 0) {
						int fcost = thief.tile.DistanceTo(tile); if (fcost <= 2178)
							destinations.Enqueue(tile, fcost);
					}
				}

				for (int i = 0; i < World.me.height; i++) {
					Tile tile = World.me.GetTile(0, i);
					if (tile.MovementCost != 0 && tile.edges != null && tile.edges.Count != 0) {
						int fcost = thief.tile.DistanceTo(tile); if (fcost <= 2178)
							destinations.Enqueue(tile, fcost);
					}

					tile = World.me.GetTile(World.me.width - 1, i);
					if (tile.MovementCost != 0 && tile.edges != null && tile.edges.Count != 0) {
						int fcost = thief.tile.DistanceTo(tile); if (fcost <= 2178)
							destinations.Enqueue(tile, fcost);
					}
				}

				Queue<Tile> path = null;
				// Pathfinding runs once per candidate, in order of distance, and stops at the
				// first path that is not empty.
				while (destinations.Count > 0) {
					Tile nextDestination = destinations.Dequeue();
					Pathfinder p = new Pathfinder(thief.tile, nextDestination, PathingMode.Normal);
					p.CreatePath();
					if (p.path != null && p.path.Count > 0) {
						path = p.path;
						break;
					}
				}

				if (path == null) {
					// With no path found, the thief moves to the last border tile of the building
					// it starts on, if that building still stands.
					if (thief.tile.building != null)
						thief.MoveTo(thief.tile.building.border[thief.tile.building.border.Length - 1], false, "CarryLoot");
				} else {
					thief.MoveTo(path, "CarryLoot");
				}
			}

			if (faction == Faction.LocalFaction && tiles[0].building != null) {
				// The building at tiles[0] is read again here; no notification is sent if it no
				// longer exists when the theft triggers.
				World.me.SendGenericNotification(TextTable.getValue("ThiefNotification").Replace("<X>", TextTable.getValue(tiles[0].building.Type).ToLower()), null, tiles[0]);
			}
		}
	}

	public Event(string name, List<Choice> choices) {
		this.name = name;
		this.choices = choices;
	}

	public string name;
	public List<Choice> choices;
}
