using UnityEngine;
using System.Collections.Generic;
using Mirror;

public static class Constants {

	//The World's tickrate is the rate at which updates are applied.
	public const		int TickRate = 20;
	//tricktime is the conversion from Trick to game time.
	public const float TickTime = 0.05f;
	//The minimum size of a cell in PIXELS.
	public const int MinimumCellSize = 26;
	//The color of the unit pointer.
	public static Color pointerColor = new Color(0.667f, 0.667f, 0.667f, 0.3f);
	//Number of grain fields.
	public const int grainFieldCount = 20;
	//Number of cabbage fields.
	public const int cabbageFieldCount = 18;
	//Number of flax fields.
	public const int flaxFieldCount = 15;
	//Number of vineyards.
	public const int vineyardCount = 16;
	//Number of chestnut orchards.
	public const int chestnutOrchardCount = 4;
	//Number of apple orchards.
	public const int appleOrchardCount = 4;
	//How long each unit waits after a collision.
	public const byte BumpWaitTime = 40;
	//Name of the starving debuff.
	public const string HungerDebuffName = "Starving";
	//How fed a unit needs to be to restart working -- 39 Hours after the last Grain is consumed.
	public const int HungerTimeMax = 936000;
	//How fed a unit needs to be to get some name-affecting debuffs.
	public const int HungerTimeHungry = 120000;
	//No more time for hunger notification.
	public const int HungerTimeHungryShow = 119800;
	//The 'Belly' size of the average unit.
	public const int HungerNormalModifier = 20;
	//The Belly size of a soldier.
	public const int HungerActiveModifier = 21;
	//Initial Hunger time for workers: About 25 hours
	public const int DefaultHungerTime = 492000;
	//Lowest hunger time to take items.
	public const int TakeItemTreshold = 12000;
	//Name of the 'Heal' debuff.
	public const string MedicineBuffName = "Medicine";
	//How long the 'Heal' debuff lasts.
	public const ushort MedicineDuration = 6000;
	//How long civilian corpses last when not buried.
	public const int CorpseDecayTime = 3600;
	//How much stuff a single caravan can haul.
	public const short CaravanCarryCapacity = 100;
	//Instant Training.
	public const int InstantSoldierTrainingMultiplier = 5;
	//Health regen constant. Health points are divided by
	public const short BaseHealthRegeneration = 3200;
	//Jobs have 3 times the effectiveness they should
	public const byte JobModifier = 3;
	//The constant used to maintain buildings (full repair in 49 days).
	public const int MaintenanceRate = 28;
	//The speed at which buildings are built.
	public const int BuildRate = 64;
	//The speed at which buildings are prepared.
	public const int PrepareRate = 48;
	//Unit animation names: "" is idle; "Walk", "Work" and "WorkAlt" as the rest of the code writes them.
	public const string IdleAnimation = "", WalkAnimation = "Walk", PrepareAnimation = "Prepare";
	public const string WorkAnimation = "Work", WorkAlternateAnimation = "WorkAlt";
	//A worker looks for jobs every X ticks.
	public static short WorkerLookupTime = 120;
	//A worker waits *at least* X ticks before slacking & seeking a new job.
	public static short CivilianSlackTime = 380;
	//Strikes are continued every X ticks.
	public const int TimeBetweenStrikes = 2000;
	//A protest lasts for X ticks.
	public const short ProtestTime = 100;
	//A caravan lookups targets within a square area with width=49.
	public const byte LookupCaravanRadius = 49;
	//A caravan scans within a square area shown width=(121)^X*Y.
	public const byte LookupBuildingRadius = 121;
	//Hygiene added by soaps is also a flat 0.63f (currently), range may be added.
	public const float SoapHygiene = .63f;
	//Same case.
	public const float BroomHygiene = .24f;
	//Arrows will set a tile on fire if it was empty (grass for the time being).
	public const byte FireArrowSeverity = 4;
	//Amount of ticks it takes for the demoralizing debuff to wear off.
	public const string MoraleDebuffName = "Demoralize";
	/// <summary>
	/// The comment above names the debuff's duration; the string on the line before is the debuff's
	/// name, shared by lookup.
	/// </summary>
	public const ushort MoraleDebuffDuration = 2400;
	//Amount of ticks a civilian cowers after being attacked. *3 if they are at home.
	public const short CowerTime = 100;
	//The amount of real time 1 unit of cast time should equate to.
	//Most casting times should be divisible by this number.
	public const byte DefaultCastTime = 24;
	//Hygiene penalty amount caused by homlessness.
	public const int HomelessDebuff = 20;
	//Maximum appeal value for entertainment
	public const int EntertainmentBonusLimit = 16;
	//The Training Factor.
	public const short TrainTimeFactor = 20;
	//The amount of time it would take to train 1 unit.
	public const int UnitTrainingTime = 5600;
	//The amount of time it takes for a new civilian to be ready for work.
	public const int CivilianCreationTime = 12000;
	//The amount of time before a civilian is 'unoccupied'
	public const float UnoccupiedNotificationTime = 240f;
	//The amount of units in the training queue
	public const int TrainQueueSize = 13;

    //Demolish info
    public const byte demolishTileworkCost = 5;
    /// <summary>
    /// Demolition cost is a byte, so values above 255 will not compile.
    /// </summary>
    public const byte demolishBuildingCost = 30;

	//Growth timers.
	//In 'ticks'.
	public static Dictionary<string, int> DoodadGrowthTimer = new Dictionary<string, int>() {
		{ "Tree", 16200 },
		{ "Grain", 13200 },
		{ "Flax", 10200 },
		{ "Cabbage", 12600 },
		{ "Wine", 9600 },
		{ "Hops", 8400 },
		{ "Chestnut Tree", 6000 },
		{ "Apple Tree", 4800 },
		{ "Fish", 6000 }
	};

    /// <summary>
    /// Also feeds the Bureocracy and Unlock_Market research costs, so changing it reprices those
    /// research steps.
    /// </summary>
    public const int CoinMultiplier = 50;

	//	--> WORLD GEN START <--	//
	//How many animals per pen.
	public static Dictionary<Ware, byte> animalCount = new Dictionary<Ware, byte>() {
		{ Ware.Sheep, 5},
		{ Ware.Pigs, 5},
		{ Ware.Cows, 4 },
		{ Ware.Chickens, 1 },
		{ Ware.Horses, 4 }
	};
	//How much Grain required to maintain a pen of 4 for 1 tick.
	//1 Grain per pen & per 49 in-game days
	//Multiply by 3 for days
	public static Dictionary<Ware, byte> animalGrainRequirements = new Dictionary<Ware, byte>() {
		{ Ware.Sheep, 4 },
		{ Ware.Pigs, 4 },
		{ Ware.Cows, 7 },
		{ Ware.Chickens, 3 },
		{ Ware.Horses, 3 }
	};
	//Number of milk per cow
	public static short[] cowMilkValues = new short[] { 0, 1, 0, 1, 0, 1, 0 };
	//Number of eggs per chicken
	public static short[] chickenEggValues = new short[] { 0, 0, 1 };
	//How much hunger time each food or drink restores.
	public static Dictionary<Ware, int> foodHungerValues = new Dictionary<Ware, int>() {
		{ Ware.Loaves, 480000 },
		{ Ware.Sausages, 456000 },
		{ Ware.Omelettes, 456000 },
		{ Ware.Fish, 396000 },
		{ Ware.Cabbages, 432000 },
		{ Ware.Chestnuts, 444000 },
		{ Ware.Cheese, 456000 },
		{ Ware.Ale, 72000 },
		{ Ware.Wine, 72000 },
		{ Ware.Cider, 72000 }
	};
	//	--> WORLD GEN END <--	//

	public static int ItemDurabilities(Faction f, Ware w) {
		// Wares other than the three listed keep 0, and every branch below then returns 0.
		int a = 0;
		if(w == Ware.Clothing) 			{ a = 40800; }
		if(w == Ware.Furniture) 		{ a = 42000; }		//About 49 days.
		if	  (w == Ware.Jewelry)   		{ a = 44400; }		//52 days.

		// A Luxury_rate of 0 means the durability is unchanged. Positive values shorten it and
		// negative values lengthen it, by a / clamp(21 ∓ la, 1, 20), using integer division.
		int la = f.character.GetTraitValue(Character.Trait.Function.Luxury_rate, 0);
		if(la == 0) {
			return a;
		}
		if(la >= 1) {
			// Clothing with la = 1 gives 40800 - 40800/20 = 38760. With la of 20 or more, the
			// divisor clamps to 1 and the result is 0.
			return a - (a / Mathf.Clamp(HungerActiveModifier - la, 1, 20));
		}
		// Only negative values reach here, since 0 and positive values returned above. With la =
		// -1, clothing gives 40800 + 2040 = 42840.
		if(la <= 1) {
			return a + (a / Mathf.Clamp(HungerActiveModifier + la, 1, 20));
		}
		return a;
	}

	public static float GetBaseHygiene(BuildingClass classification) {
		if(classification == BuildingClass.House1) return 0.1f;
		if(classification == BuildingClass.House2) return 0.17f;
		if(classification == BuildingClass.House3) return 0.32f;
		if(classification == BuildingClass.House4) return 0.40f;
		return 0f;
	}

	//  --> PROJECTILES <-- //
	public static float GetProjectileMissChance(Unit u) {
		// Only the sign of Accuracy counts, not its size. Any penalty gives 0.7, any bonus gives
		// 0, and 0 gives 0.27.
		int x = u.GetModifierValue(ModifierType.Accuracy);

		if  (x < 0)  {
			return 0.7f;
		} else if(x > 0) {
			return 0f;
		} else {
			return 0.27f;
		}
	}

	//	--> SATISFACTION START	<--	//
	//Axis 0: Appeal
	//Axis 1: Satisfaction -INT
	public static int GetSatisfactionFromAppeal(int appeal) {
		// Appeal from 1 to 4 falls through every check and returns 0 at the end, the same as
		// appeal 0.
		if(appeal == 0) 	return 0;
		if(appeal >= 128) 	return 9;
		if(appeal >= 100)	return 8;
		if(appeal >= 78)	return 7;
		if(appeal >= 60)	return 6;
		if(appeal >= 46)	return 5;
		if(appeal >= 35)	return 4;
		// This band reuses MinimumCellSize (26) as its threshold, so changing the cell size also
		// moves this step.
		if(appeal >= MinimumCellSize)	return 3;
		if(appeal >= 16)	return 2;
		if(appeal >= 5)		return 1;

		if(appeal < 0) {
			// The negative bands are not a mirror of the positive ones. They reach -9 at -78,
			// while +9 needs 128.
			if(appeal <= -78)	return -9;
			if(appeal <= -60)	return -8;
			if(appeal <= -46)	return -7;
			if(appeal <= -35)	return -6;
			if(appeal <= -26)	return -5;
			if(appeal <= -18)	return -4;
			if(appeal <= -11)	return -3;
			if(appeal <= -5)	return -2;
			return -1;
		}
		return 0;
	}
	//Axis 0: Classification
	//Axis 1: Min appeal needed for upgrade.
	public static int GetAppealRequirementToUpgrade(BuildingClass classification) {
		if(classification == BuildingClass.House1) return 10;
		if(classification == BuildingClass.House2) return 30;
		if(classification == BuildingClass.House3) return 60;
		// House4 and every other class return an unreachable requirement, so they never upgrade.
		return 9999999;
	}
	//Axis 0: Ware produced
	//Axis 1: Satisfaction +INT
	public static short GetSatisfactionFromItem(Ware w) {
		if   (w == Ware.Loaves)	    return 3;
		if	 (w == Ware.Sausages)	return 4;
		if	 (w == Ware.Omelettes)	return 4;
		if	 (w == Ware.Fish)		return 3;
		if	 (w == Ware.Cabbages)	return 2;
		if	 (w == Ware.Chestnuts)	return 3;
		if	 (w == Ware.Cheese)	 	return 4;
		// Drinks give roughly 30 times the satisfaction of foods. Callers expecting a small range
		// should account for this.
		if	 (w == Ware.Ale)		return 110;
		if	 (w == Ware.Wine)		return 120;
		if	 (w == Ware.Cider)		return 100;

		return 0;
	}
	//	--> SATISFACTION ENDS	<--	//

	//	--> FACTION START	<--	//
	//Axis 0: Ware type INT
	//-- OUTPUT --
	//Axis 5: Is the ware deposited at the storehouse
	public static bool IsWareContainedInStorehouse(Ware w) {
		// Depends on the Ware enum order: every value below 40 counts as stored except Medicine.
		// Adding or reordering wares changes the result.
		return (int)w < 40 && w != Ware.Medicine;
	}
	//Axis 0: Size of the prototype array INT X INT
	//-- OUTPUT --
	//Axis 1: Shop positive radius INT
	public static int GetShopRadius(BuildingPrototype b) {
		// Bands are by total cell count: up to 4 (for example 2×2) gives 11, up to 9 (3×3) gives
		// 13, and anything larger gives 17.
		if(b.pathmap.collision.Length <= 4) {
			return 11;
		}
		if(b.pathmap.collision.Length <= 9) {
			return 13;
		}
		return 17;
	}
	//	--> FACTION END	<--	//

	//	--> INNER BUILDING START	<--	//
	//Axis 0: Ware type INT
	//-- OUTPUT --
	//Axis 1: If the ware is an edible asset BOOL
	public static bool IsFoodWare(Ware w) {
		if 	 (w == Ware.Loaves ||
				w == Ware.Sausages ||
				w == Ware.Omelettes ||
				w == Ware.Fish ||
				w == Ware.Cabbages ||
				w == Ware.Chestnuts ||
				w == Ware.Cheese		)
			return true;
		return false;
	}
	//Axis 0: Ware type INT
	//-- OUTPUT --
	//Axis 1: If the ware is a drink BOOL
	public static bool IsDrinkWare(Ware w) {
		if 	 (w == Ware.Ale ||
				w == Ware.Wine ||
				w == Ware.Cider				)
			return true;
		return false;
	}
	//Axis 0: Ware type INT
	//-- OUTPUT --
	//Axis 1: Ware price Float
	public static int WarePrice(Ware w) {
		switch (w) {
			case Ware.Timber:
				return 14;
			case Ware.Stones:
				return 17;
			case Ware.Grain:
				return 15;
			case Ware.Flax:
				return 14;
			case Ware.Fabric:
				return 25;
			case Ware.Meat:
				return 81;
			case Ware.Hides:
				return 41;
			case Ware.Paper:
				return 25;
			case Ware.Wool:
				return 38;
			case Ware.Flour:
				return 22;
			case Ware.Milk:
				return 35;
			case Ware.Raw_Chestnuts:
				return 12;
			case Ware.Loaves:
				return 18;
			case Ware.Fish:
				return 17;
			case Ware.Eggs:
				return 35;
			case Ware.Omelettes:
				return 32;
			case Ware.Cabbages:
				return 17;
			case Ware.Chestnuts:
				return 18;
			case Ware.Cheese:
				return 32;
			case Ware.Sausages:
				return 39;
			case Ware.Ale:
				return 30;
			case Ware.Wine:
				return 36;
			case Ware.Cider:
				return 30;
			case Ware.Medicine:
				return 40;
			case Ware.Clothing:
				return 24;
			case Ware.Furniture:
				return 28;
			case Ware.Jewelry:
				return 80;
			case Ware.Charcoal:
				return 18;
			case Ware.Iron_Ore:
				return 60;
			case Ware.Gold_Ore:
				return 90;
			case Ware.Iron_Ingots:
				return 90;
			case Ware.Gold_Ingots:
				return 110;
			case Ware.Crystals:
				return 100;
			case Ware.Wooden_Weapons:
				return 26;
			case Ware.Light_Armor:
				return 48;
			case Ware.Iron_Weapons:
				return 108;
			case Ware.Heavy_Armor:
				return 133;
			case Ware.Arrows:
				return 24;
			case Ware.Horses:
				return 125;
			default:
				// Any ware not listed, Knowledge included, costs 1 rather than 0, so a price never
				// divides to zero.
				return 1;
		}
	}
	//-- OUTPUT --
	//Axis 2: Tax amount
	public static short TaxAmount(BuildingClass cls) {
		if   (cls == BuildingClass.House1) return 6;
		if   (cls == BuildingClass.House2) return 18;
		if   (cls == BuildingClass.House3) return 32;
		if   (cls == BuildingClass.House4) return 67;
		return 0;
	}
	//Axis 0: Tax rate Index
	public static int SatisfactionFromTaxes(int rate) {
		// Battle-only games ignore taxes for satisfaction.
		if(World.me.battleOnly) {
			return 0;
		}

		switch(rate) {
			case 0:
				return 8;
			case 1:
				return 5;
			case 2:
				return 2;
			case 3:
				return -1;
			case 4:
				return -6;
			case 5:
				return -13;
			case 6:
				return -19;
		}
		// A rate outside 0 to 6 gives -32767, which swamps any other satisfaction term.
		return -32767;
	}
	//Axis 0: Research type INT
	//-- OUTPUT --
	//Axis 1: Initial research cost of type INT
	public static int GetResearchCost(Faction f, Research research, Ware w, int level) {
		// A Research value not listed keeps a cost of 0, and the trait below cannot raise it.
		int base_cost = 0;
		switch(research) {
			case Research.Bureocracy:
				if(w == Ware.Knowledge) {
					// Bureocracy level 2 costs 250 + 50·2 = 350 Knowledge, or 200 of any other
					// ware.
					base_cost = (250 + (Constants.CoinMultiplier * level));
				} else {
					base_cost = (100 + (Constants.CoinMultiplier * level));
				}
			break;

			case Research.Storage_Room:
				if(w == Ware.Knowledge) {
					base_cost = (100 + (25 * level));
				} else {
					base_cost = 350 + (150 * level);
				}
			break;

			case Research.Magic_Study:
				if(w == Ware.Knowledge) {
					base_cost = 200 + (75 * level);
				} else {
					base_cost = 350 + (150 * level);
				}
			break;

			case Research.Drill:
				if(w == Ware.Knowledge) {
					base_cost = 250 + (65 * level);
				} else {
					base_cost = 500 + (250 * level);
				}
			break;

			case Research.ImprovedDoors:
				if(w == Ware.Knowledge) {
					base_cost = 100 + (45 * level);
				} else {
					base_cost = 250 + (100 * level);
				}
			break;

			case Research.Philosophy:
				if(w == Ware.Knowledge) {
					base_cost = 10 + (10 * level);
				} else {
					base_cost = 500 + (250 * level);
				}
			break;

			case Research.Unlock_Market:
				if(w == Ware.Knowledge) {
					base_cost = 255;
				} else {
					base_cost = CoinMultiplier;
				}
			break;
		}


		// This is the same trait curve as ItemDurabilities, but the sign is reversed: a positive
		// trait raises the cost. Drill Knowledge at level 2 is 380; with x1 = 3 it becomes 380 +
		// 380/18 = 401.
		int x1 = f.character.GetTraitValue(Character.Trait.Function.Research_cost, (int)research);
		//No modification
		if(x1 == 0) {
			return base_cost;
		}
		if(x1 >= 1) {
			return base_cost + (base_cost / Mathf.Clamp(HungerActiveModifier - x1, 1, 20));
		}
		if(x1 <= -1) {
			return base_cost - (base_cost / Mathf.Clamp(HungerActiveModifier + x1, 1, 20));
		}
		// Unreachable, because every integer matches one of the three branches above.
		return 0;
	}
	//Axis 0: Research type INT
	public static int GetResearchMaxLevel(Research research) {
		switch(research) {
			case Research.Bureocracy:
			return 5;

			case Research.Storage_Room:
			return 3;

			case Research.Magic_Study:
			return 2;

			case Research.Drill:
			return 3;

			case Research.ImprovedDoors:
			return 5;

			case Research.Philosophy:
			return 3;

			case Research.Unlock_Market:
			return 1;
		}
		return 0;
	}
	//Axis 0: Research type INT
	//Axis 1: Research value per level (Some will be altered internally)
	public static int GetResearchValue(Research research) {
		switch(research) {
			case Research.Bureocracy: {
				return 4;
			}

			case Research.Storage_Room: {
				return 100;
			}

			case Research.Magic_Study: {
				// -1 marks research whose effect is not a per-level number.
				return -1;
			}

			case Research.Drill: {
				return 5;
			}

			case Research.ImprovedDoors: {
				return 2;
			}

			case Research.Philosophy: {
				return 10;
			}

			case Research.Unlock_Market: {
				return -1;
			}
		}
		return 0;
	}
	//Axis 0: Interaction type INT
	//Axis 1: Cost of the above operation. +100% up to the max amount below INT
	public static int GetPromptInteractionKnowledgeCost(Faction faction, Faction target, InteractionType type) {
		int x = 0;
		switch(type) {
			case InteractionType.Neutral:
				x = 100;
				break;
			case InteractionType.Ally:
				x = 500;
				break;
			case InteractionType.Skirmish:
				x = 50;
				break;
			case InteractionType.Unally:
				x = 150;
				break;
		}

		// Philosophy level and the diplomacy trait add together, capped at 9, so the cost never
		// drops below a tenth. Neutral at 100 with e = 3 costs 70.
		int e = Mathf.Min(9, faction.GetResearchLevel(Research.Philosophy) + faction.character.GetTraitValue(Character.Trait.Function.Diplomacy_cost, 0));
		if(e > 0) {
			// (x / 10) is taken first, so the reduction works in whole tenths. A negative e leaves
			// the cost unchanged.
			x -= (x / 10) * e;
		}
		return x;
	}
	//Axis 0: Interaction type INT
	//Axis 1: Cost of the above operation. +100% up to the max amount below INT
	public static int GetDenyInteractionKnowledgeCost(Faction faction, InteractionType type) {
		int x = 0;
		switch(type) {
			case InteractionType.Neutral:
				x = 150;
				break;
			case InteractionType.Ally:
				x = 50;
				break;
			case InteractionType.Skirmish:
				x = 100;
				break;
			case InteractionType.Unally:
				x = 250;
				break;
		}

		// The discount rule is the same as for prompt costs. Unally at 250 with e = 9 costs 250 -
		// 25·9 = 25.
		int e = Mathf.Min(9, faction.GetResearchLevel(Research.Philosophy) + faction.character.GetTraitValue(Character.Trait.Function.Diplomacy_cost, 0));
		if(e > 0) {
			x -= (x / 10) * e;
		}
		return x;
	}
	//Axis 0: Building Classification of the building being scanned INT
	//Axis 1: Chance of success Float
	public static float GetThiefStealProbability(BuildingClass cls) {
		switch(cls) {
			case BuildingClass.Capitol:
				return 40f;				//Better with this
			case BuildingClass.Storehouse:
				return 35f;
			case BuildingClass.Shop:
				return 30f;
		}
		// These values are on a 0–100 scale. Every class not listed gets 1.
		return 1f;
	}
	//	--> FACTION END	<--	//

	//	--> STATUS EVENT START	<--	//
	public const int BaseTaxIncome = 11760;
	public const int MinimumLakeSize = 4;

    public const string SevereDisease = "Severe_Disease";
    public const string MildDisease = "Mild_Disease";
    /// <summary>
    /// 4800 ticks is 4 days, so one in-game day here is 1200 ticks.
    /// </summary>
    public const ushort NaturalDiseaseDuration = 4800; // 4 days
    //How often they are checked against, not when they occur.
    public const ushort NaturalDiseaseInterval = 60;
	//	--> STATUS EVENT END	<--	//
	

	//	--> DIPLOMACY START	<--	//
	//Faction Interactions have a 10 second time limit.
	public const float InteractionTimer = 10f;
	//Diplomacy declarations last for a week. (3,600 / 168 = 21)
	public const int DeclarationTimer = 3600;
	//Events last for 25s Maximum
	public const float EventTimer = 25f;
	//	--> DIPLOMACY END	<--	//
}
