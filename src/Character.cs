/*
 * Holds a faction's character: display data, food types, barn animal and a list of traits, each a
 * function with integer values. Trait values are summed by function and applied as modifiers. Hit
 * point bonuses go to this faction's units and buildings as the world creates them, and research
 * levels and tax bounds go to the faction through Modify(Faction). Trait builds a localized
 * description line from its values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

[System.Serializable]
public class Character
{
	public string civilization;

	public string culture;

	public string name;

	public string icon;

	private List<Trait> traits;

	private Trait teamTrait;

	[System.NonSerialized]
	private Faction faction;

	public Ware[] foodTypes;

	public Ware barnAnimal;

	public bool accessible;
	
	[JsonConstructor]
	public Character(string civilization, string culture, string name, string icon, Ware[] foodTypes, Ware barnAnimal, List<Trait> traits, bool accessible)
	{
		this.civilization = civilization;
		this.culture = culture;
		this.name = name;
		this.icon = icon;
		this.traits = traits;
		this.foodTypes = foodTypes;
		this.barnAnimal = barnAnimal;
		this.accessible = accessible;
	}

	/// <summary>
	/// Without a prototype, four default food types and sheep are used and no callbacks are hooked.
	/// With a prototype, the trait list and food type array are the prototype's own instances.
	/// Creation callbacks are hooked only for a real faction outside edit mode.
	/// </summary>
	public Character(Faction faction = null, Character prototype = null)
	{
		this.faction = faction;
		if (prototype == null)
		{
			this.foodTypes = new Ware[]
			{
				Ware.Loaves,
				Ware.Fish,
				Ware.Sausages,
				Ware.Cider
			};
			this.barnAnimal = Ware.Sheep;
		}
		else
		{
			if (faction != null && !World.isEditMode)
			{
				World.me.cbUnitCreated += this.OnUnitCreated;
				World.me.cbBuildingCreated += this.OnBuildingCreated;
			}
			this.name = prototype.name;
			this.icon = prototype.icon;
			this.traits = prototype.traits;
			this.foodTypes = prototype.foodTypes;
			this.barnAnimal = prototype.barnAnimal;
		}
	}

	/// <summary>
	/// Sums values[index] over every trait with the given function and skips traits whose values
	/// array is too short. For example, two Hunger_rate traits with values[0] of 2 and -1 give 1.
	/// No traits or no match gives 0.
	/// </summary>
	public int GetTraitValue(Trait.Function trait, int index = 0)
	{
		if (this.traits == null)
		{
			return 0;
		}
		int total = 0;
		for (int i = 0; i < this.traits.Count; i++)
		{
			if (this.traits[i].function == trait && index < this.traits[i].values.Length)
			{
				total += this.traits[i].values[index];
			}
		}
		return total;
	}

	/// <summary>
	/// A withValue of -1 matches any trait of that function; otherwise the trait's first value must
	/// equal it.
	/// </summary>
	public bool HasTrait(Trait.Function trait, int withValue = -1)
	{
		if (this.traits == null)
		{
			return false;
		}
		for (int i = 0; i < this.traits.Count; i++)
		{
			if (this.traits[i].function == trait && (withValue == -1 || this.traits[i].values[0] == withValue))
			{
				return true;
			}
		}
		return false;
	}

	public bool HasFoodType(Ware foodType)
	{
		for (int i = 0; i < this.foodTypes.Length; i++)
		{
			if (this.foodTypes[i] == foodType)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Starts with a header and the barn animal line, then adds one line per trait, with no newline
	/// after the last.
	/// </summary>
	public string GetDescription()
	{
		string text = "<color=#ede1aa>" + TextTable.getValue("Traits") + ":</color>\n- " + TextTable.getValue("CharAnimalDescription").Replace("<X>", TextTable.getValue(this.barnAnimal.ToString()).ToLower()) + "\n";
		if (this.traits == null)
		{
			return text;
		}
		for (int i = 0; i < this.traits.Count; i++)
		{
			text = text + "- " + this.traits[i].GetDescription();
			if (i < this.traits.Count - 1)
			{
				text += "\n";
			}
		}
		return text;
	}

	private void OnUnitCreated(Unit u)
	{
		if (u.Faction == this.faction)
		{
			this.Modify(u);
		}
	}

	private void Modify(Unit u)
	{
		int bonus;
		if (u.HasComponent<Civilian>())
		{
			bonus = this.GetTraitValue(Trait.Function.Civilian_hitpoints, 0);
		}
		else
		{
			bonus = this.GetTraitValue(Trait.Function.Soldier_hitpoints, 0);
		}
		// Max hit points change by the bonus but never drop below 1: 10 with a bonus of -12
		// becomes 1.
		u.MaxHitpoints = UnityEngine.Mathf.Max(u.MaxHitpoints + bonus, 1);
		// Current hit points follow only when there is no save or the clock is past tick 0; with a
		// save at tick 0 they are left as they are.
		if (World.save == null || World.me.gameTick != 0)
		{
			u.Hitpoints = UnityEngine.Mathf.Max(u.Hitpoints + bonus, 1);
		}
	}

	private void OnBuildingCreated(Building b)
	{
		if (b.Faction == this.faction)
		{
			this.Modify(b);
		}
	}

	private void Modify(Building b)
	{
		int traitValue = this.GetTraitValue(Trait.Function.Building_hitpoints, 0);
		int baseHitpoints = Prototypes.buildingPrototypes[b.Type].MaxHitpoints;
		// A positive trait value v adds base / (21 - v), with the divisor clamped to 1..20. For a
		// base of 400, v = 1 adds 400 / 20 = 20, and v of 20 or more adds the full 400. Negative
		// values subtract in the same way using 21 + v.
		if (traitValue > 0)
		{
			b.MaxHitpoints += baseHitpoints / UnityEngine.Mathf.Clamp(21 - traitValue, 1, 20);
		}
		else if (traitValue < 0)
		{
			b.MaxHitpoints -= (short)(baseHitpoints / UnityEngine.Mathf.Clamp(21 + traitValue, 1, 20));
		}
		if (World.save == null || World.me.gameTick != 0)
		{
			b.Hitpoints = b.MaxHitpoints;
		}
	}

	public void Modify(Faction f)
	{
		// With a save present at tick 0 nothing is applied, matching the hit point guards above.
		if (World.save != null && World.me.gameTick == 0)
		{
			return;
		}
		if (this.traits != null)
		{
			for (int i = 0; i < this.traits.Count; i++)
			{
				if (this.traits[i].function == Trait.Function.Start_with_research)
				{
					// values[0] names the research and values[1] the level, capped at that
					// research's maximum level.
					Research research = (Research)this.traits[i].values[0];
					f.SetResearchLevel(research, (byte)UnityEngine.Mathf.Min(this.traits[i].values[1], Constants.GetResearchMaxLevel(research)));
				}
			}
			int traitValue = this.GetTraitValue(Trait.Function.Tax_maximum, 0);
			int traitValue2 = this.GetTraitValue(Trait.Function.Tax_minimum, 0);
			int taxRate = f.taxRate;
			// A value of 0 means no bound. The maximum is tried first, and the minimum is checked
			// only when the rate is not above a set maximum. For example, with maximum 3, minimum
			// 1 and rate 4, the rate becomes 3.
			if (traitValue != 0 && taxRate > traitValue)
			{
				f.taxRate = traitValue;
			}
			else if (traitValue2 != 0 && taxRate < traitValue2)
			{
				f.taxRate = traitValue2;
			}
		}
	}

	[System.Serializable]
	public class Trait
	{
		public Function function;
		
		public int[] values;

		public Trait(Function function, int[] values)
		{
			this.function = function;
			this.values = values;
		}

		public string GetDescription()
		{
			string key = this.function.ToString();
			string arg;
			switch (this.function)
			{
			case Function.Hunger_rate:
			case Function.Luxury_rate:
			case Function.Diplomacy_cost:
			case Function.Marketplace_prices:
				// These values count in steps of 5 percent. The sign picks the '+' or '-' text
				// entry, and the shown magnitude is positive, so -3 reads as 15% under the '-'
				// entry.
				if (this.values[0] >= 0)
				{
					return TextTable.getValue(key + "+").ToLower().Replace("<x>", string.Format("{0}%", this.values[0] * 5));
				}
				return TextTable.getValue(key + "-").ToLower().Replace("<x>", string.Format("{0}%", -this.values[0] * 5));
			case Function.Generic_satisfaction:
			case Function.Civilian_satisfaction:
			case Function.Soldier_satisfaction:
			case Function.Civilian_hitpoints:
			case Function.Soldier_hitpoints:
			case Function.Ranged_range:
				// Two-section format: zero and positive values get a plus sign and negatives a
				// minus, so 2 gives '+2' and -2 gives '-2'.
				arg = this.values[0].ToString("+0;-#");
				return TextTable.getValue(key).ToLower().Replace("<x>", arg);
			case Function.Start_with_research:
				// values[0] is a research id shown by its localized name, and values[1] is the
				// level.
				return TextTable.getValue(key).ToLower().Replace("<x>", "'" + TextTable.getValue(((Research)this.values[0]).ToString()) + "'").Replace("<y>", this.values[1].ToString());
			case Function.Research_cost:
				// values[0] is the research and values[1] its cost change in 5 percent steps, with
				// the sign choosing the text entry.
				if (this.values[1] >= 0)
				{
					return TextTable.getValue(key + "+").ToLower().Replace("<x>", "'" + TextTable.getValue(((Research)this.values[0]).ToString()) + "'").Replace("<y>", string.Format("{0}%", this.values[1] * 5));
				}
				return TextTable.getValue(key + "-").ToLower().Replace("<x>", "'" + TextTable.getValue(((Research)this.values[0]).ToString()) + "'").Replace("<y>", string.Format("{0}%", -this.values[1] * 5));
			case Function.Research_disabled:
				return TextTable.getValue(key).ToLower().Replace("<x>", "'" + TextTable.getValue(((Research)this.values[0]).ToString()) + "'");
			case Function.Square_event_cost:
				// Works like Research_cost, except that values[0] selects a square event name
				// entry.
				if (this.values[1] >= 0)
				{
					return TextTable.getValue(key + "+").ToLower().Replace("<x>", TextTable.getValue(string.Format("SquareEventName{0}", this.values[0]))).Replace("<y>", string.Format("{0}%", this.values[1] * 5));
				}
				return TextTable.getValue(key + "-").ToLower().Replace("<x>", TextTable.getValue(string.Format("SquareEventName{0}", this.values[0]))).Replace("<y>", string.Format("{0}%", -this.values[1] * 5));
			case Function.Square_event_disabled:
				return TextTable.getValue(key).ToLower().Replace("<x>", TextTable.getValue(string.Format("SquareEventName{0}", this.values[0])));
			case Character.Trait.Function.Tax_minimum:
			case Character.Trait.Function.Tax_maximum:
				return TextTable.getValue(key).ToLower().Replace("<x>", "'" + TextTable.getValue(string.Format("taxLvl_{0}", this.values[0])) + "'");
			case Function.Building_hitpoints:
				// Scaled by 5 for display, so 2 reads '+10%'.
				arg = (this.values[0] * 5).ToString("+0;-#");
				return TextTable.getValue(key).ToLower().Replace("<x>", arg + "%");
			}
			return TextTable.getValue(key).ToLower();
		}

		public enum Function
		{
			NONE,
			Hunger_rate,
			Luxury_rate,
			Generic_satisfaction,
			Civilian_satisfaction,
			Soldier_satisfaction,
			Food_Satisfaction,
			Start_with_research,
			Research_cost,
			Research_disabled,
			Civilian_hitpoints,
			Soldier_hitpoints,
			Ranged_range,
			Square_event_cost,
			Square_event_disabled,
			Diplomacy_cost,
			Tax_minimum,
			Tax_maximum,
			Marketplace_prices,
			Building_hitpoints,
			Rhetoric_skills
		}
	}
}
