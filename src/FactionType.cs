using UnityEngine;

/// <summary>
/// Who controls a faction. The value decides AI level and what requests the faction may make.
/// </summary>
public enum FactionType
{
	None, // will not even be playing - defeated but left in to be safe
	Human, // playable by a human player - allowed to request changes to its alliances and their relationship
	AI_Easy, // controled by AI on easy settings
	AI_Normal, // AI ''
	AI_Hard, // AI ''
	Neutral, // Always the first faction (0), controls decorations and similar - will be ignored by victory and defeat conditions
	Citizen, Barbarian, Bandit // appended (map headers store the type by number); named by Unit.cs
}
