/*
 * Counts down a pending war declaration by the faction at index from. When the countdown runs out,
 * Update makes the two factions hostile unless they are allies and returns true.
 */
using UnityEngine;

[System.Serializable]
public class Declaration
{
	public int from;

	private int timeLeft;

	private int timesDelayed;

	public Declaration(int from)
	{
		this.from = from;
		this.timeLeft = 3600;
	}

	public bool Update(Faction me)
	{
		this.timeLeft--;
		if (this.timeLeft <= 0)
		{
			Faction faction = Faction.AllFactions[this.from];
			if (!me.IsAllyOf(faction))
			{
				faction.AddDiplomacyFlag(me.Id, Relationship.Kill_civilians);
				me.AddDiplomacyFlag(faction.Id, Relationship.Kill_civilians);
				World.me.SendGenericNotification(faction.name + " is now at war with " + me.name + ".", null, null);
			}
			return true;
		}
		return false;
	}

	public bool Delay(Faction me)
	{
		// Cost grows by 50 per delay: 100, then 150, then 200.
		int cost = 100 + this.timesDelayed * 50;
		if ((int)me.Knowledge >= cost)
		{
			me.Knowledge = (short)((int)me.Knowledge - cost);
			this.timeLeft += 1200;
			this.timesDelayed++;
			return true;
		}
		return false;
	}

	public float GetProgress()
	{
		// 3600 left gives 180.
		return Mathf.Ceil((float)this.timeLeft / 20f);
	}
}
