/*
 * Tracks one threat for an AI faction, either a group of attacking units or a single tower. For
 * units it keeps the attackers' summed strength, their center and the owner's average influence at
 * their next tiles. Update prunes hidden or dead attackers and ends the task when none remain or
 * influence stays near zero. It also splits attackers that stray beyond a radius of 25 into a new
 * task. Defender groups join through AssignDefender, which rebuilds defender strength after each
 * Update, and Destroy releases them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DefenseTask
{
	private float avgScore;

	public float attackerStrength;

	public float defenderStrength;

	private const float radius = 25f;

	public List<Unit> attackers;

	public Building tower;

	public Vector2 centerOfAttackers;

	private List<AIGroup> defenders = new List<AIGroup>();

	private byte destroyCondition = 2;

	public DefenseTask(AIFaction owner, List<Unit> attackers)
	{
		this.attackers = attackers;
		List<Vector3> positions = new List<Vector3>();
		for (int i = 0; i < attackers.Count; i++)
		{
			positions.Add(new Vector3(attackers[i].nextTile.PosX, attackers[i].nextTile.PosY));
			this.attackerStrength += AIGeneral.GetUnitStrength(attackers[i]);
			this.avgScore += World.me.influenceMap.getInfluenceOf(attackers[i].nextTile, owner);
		}
		this.avgScore /= attackers.Count;
		this.centerOfAttackers = Geometry.GetCenterOfVectors(positions.ToArray());
	}

	/// <summary>
	/// A tower task leaves attackers null and both strengths at zero, so Update returns at once for
	/// it.
	/// </summary>
	public DefenseTask(AIFaction owner, Building tower)
	{
		this.tower = tower;
	}

	public void Destroy()
	{
		if (this.tower != null)
		{
			this.tower = null;
		}
		else
		{
			this.attackers.Clear();
		}
		for (int i = 0; i < this.defenders.Count; i++)
		{
			this.defenders[i].hasTask = false;
			this.defenders[i].ReturnToPositon();
		}
		this.defenders.Clear();
	}

	public bool Update(AIFaction owner, out DefenseTask splitTask)
	{
		// Strength is rebuilt through AssignDefender, so it starts again from zero here; the
		// defenders list is kept so Destroy can release them.
		this.defenderStrength = 0f;
		if (this.tower != null)
		{
			splitTask = null;
			return true;
		}
		List<Vector3> positions = new List<Vector3>();
		int i = 0;
		this.avgScore = 0f;
		while (i < this.attackers.Count)
		{
			// The index only advances when an attacker stays, since RemoveAt shifts the next
			// attacker into slot i.
			if (this.attackers[i].IsHidden || this.attackers[i].State == State.Dead)
			{
				this.attackerStrength -= AIGeneral.GetUnitStrength(this.attackers[i]);
				this.attackers.RemoveAt(i);
			}
			else
			{
				positions.Add(new Vector3(this.attackers[i].nextTile.PosX, this.attackers[i].nextTile.PosY));
				this.avgScore += World.me.influenceMap.getInfluenceOf(this.attackers[i].nextTile, owner);
				i++;
			}
		}
		splitTask = null;
		if (this.attackers.Count == 0)
		{
			this.Destroy();
			return false;
		}
		this.avgScore /= this.attackers.Count;
		// destroyCondition starts at 2 and counts down on each update whose average influence is
		// at or below 0.01. It resets to 2 otherwise, and the third such update in a row destroys
		// the task.
		if (this.avgScore <= 0.01f)
		{
			if (this.destroyCondition == 0)
			{
				this.Destroy();
				return false;
			}
			this.destroyCondition -= 1;
		}
		else
		{
			this.destroyCondition = 2;
		}
		this.centerOfAttackers = Geometry.GetCenterOfVectors(positions.ToArray());
		Unit farthest = null;
		float maxDistance = 0f;
		i = 0;
		while (i < this.attackers.Count)
		{
			Vector3 position = new Vector3(this.attackers[i].nextTile.PosX, this.attackers[i].nextTile.PosY);
			// Only attackers outside the radius-25 circle around the new center are split
			// candidates; the farthest of them seeds the split group.
			if (!Geometry.IsPointInCircle(this.centerOfAttackers, radius, position))
			{
				float distance = Geometry.DistanceBetween(this.centerOfAttackers, position, false);
				if (farthest == null || distance > maxDistance)
				{
					farthest = this.attackers[i];
					maxDistance = distance;
				}
			}
			i++;
		}
		if (farthest != null)
		{
			// The attacker farthest from that one seeds the group that stays in this task.
			Unit otherFarthest = null;
			maxDistance = 0f;
			Vector3 farthestPosition = new Vector3(farthest.nextTile.PosX, farthest.nextTile.PosY);
			i = 0;
			while (i < this.attackers.Count)
			{
				if (this.attackers[i] != farthest)
				{
					float distance = Geometry.DistanceBetween(farthestPosition, new Vector3(this.attackers[i].nextTile.PosX, this.attackers[i].nextTile.PosY), false);
					if (otherFarthest == null || distance > maxDistance)
					{
						otherFarthest = this.attackers[i];
						maxDistance = distance;
					}
				}
				i++;
			}
			if (otherFarthest == null)
			{
				Debug.LogError("EXCEPTION: DefenseTask: otherFarthest is null");
				this.Destroy();
				return false;
			}
			Vector3 otherFarthestPosition = new Vector3(otherFarthest.nextTile.PosX, otherFarthest.nextTile.PosY);
			List<Unit> remainingAttackers = new List<Unit>
			{
				otherFarthest
			};
			List<Unit> splitAttackers = new List<Unit>
			{
				farthest
			};
			i = 0;
			while (i < this.attackers.Count)
			{
				if (this.attackers[i] != farthest && this.attackers[i] != otherFarthest)
				{
					Vector3 position = new Vector3(this.attackers[i].nextTile.PosX, this.attackers[i].nextTile.PosY);
					// Each other attacker joins the nearer seed, and a tie keeps it in this task.
					if (Geometry.DistanceBetween(position, farthestPosition, false) < Geometry.DistanceBetween(position, otherFarthestPosition, false))
					{
						splitAttackers.Add(this.attackers[i]);
					}
					else
					{
						remainingAttackers.Add(this.attackers[i]);
					}
				}
				i++;
			}
			this.attackers = remainingAttackers;
			// The new task's constructor computes the split units' strength, center and influence
			// afresh.
			splitTask = new DefenseTask(owner, splitAttackers);
		}
		return true;
	}

	public bool MergeWith(DefenseTask task)
	{
		if (task != this && Geometry.DistanceBetween(task.centerOfAttackers, this.centerOfAttackers, false) <= radius)
		{
			Debug.Log(string.Format("Merging task {0} with {1}", task.centerOfAttackers, this.centerOfAttackers));
			if (this.attackers != null)
			{
				// Attackers are copied in before task.Destroy clears that task's list. A tower
				// task, whose list is null, takes none.
				this.attackers.AddRange(task.attackers);
			}
			task.Destroy();
			return true;
		}
		return false;
	}

	public void AssignDefender(AIFaction me, AIGroup group)
	{
		if (this.tower != null)
		{
			me.MoveUnits(group.units, this.tower.tile, group.dir);
		}
		else
		{
			me.MoveUnits(group.units, World.me.VectorToTile(this.centerOfAttackers), group.dir);
		}
		// A group is listed once even when assigned on several updates, but its strength is added
		// on every call.
		if (!this.defenders.Contains(group))
		{
			this.defenders.Add(group);
		}
		this.defenderStrength += group.getStrength();
	}

	public bool RequiresHelp()
	{
		// Help is wanted until defenders reach twice the attackers' strength, so 10 attacking
		// against 15 defending still asks for help.
		return this.defenderStrength < this.attackerStrength * 2f;
	}
}
