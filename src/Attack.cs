/*
 * Describes one attack: its range bounds, its damage amounts per kind, its timing and the targets
 * it may hit. The constructor stores both ranges squared.
 */
using UnityEngine;

[System.Serializable]
public struct Attack {
	public ushort min_range;
	public ushort max_range;
	public ushort normal;
	public byte pike;
	public byte magic;
	public byte ranged;
	public byte morale;
	public short attackDelay, attackRate;
	public CanAttack allowedTargets;
	public bool isRanged {
		get {
			// This test reads the squared values. For example, min 2 and max 5 are stored as 4 and
			// 25, which counts as ranged. A min of 0 never counts.
			return min_range > 0 && min_range < max_range && max_range > 1;
		}
	}

	public Attack(ushort min_range, ushort max_range, ushort normal, byte pike, byte magic, byte ranged, byte morale, CanAttack allowedTargets, short attackDelay, short attackRate) {
		// The product is computed as an int and the cast keeps its low 16 bits, so a range of 256
		// is stored as 0.
		this.min_range = (ushort)(min_range*min_range);
		this.max_range = (ushort)(max_range * max_range);
		this.normal = normal;
		this.pike = pike;
		this.magic = magic;
		this.ranged = ranged;
		this.morale = morale;
		this.allowedTargets = allowedTargets;
		this.attackDelay = attackDelay;
		this.attackRate = attackRate;
	}
}
