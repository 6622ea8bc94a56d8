/*
 * Holds four armor values, melee, ranged, magic and morale, all set together by one constructor.
 */
using UnityEngine;

public struct Armor {
	public float melee;
	public float ranged;
	public float magic;
	public float morale;

	public Armor(float melee, float ranged, float magic, float morale) {
		this.melee = melee;
		this.ranged = ranged;
		this.magic = magic;
		this.morale = morale;
	}
}
