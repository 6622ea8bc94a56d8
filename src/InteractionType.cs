using UnityEngine;

/// <summary>
/// How two factions or units treat each other in an interaction.
/// </summary>
public enum InteractionType
{
    NONE,
    Neutral, // 1
    Ally, // 2
    Skirmish, // 3 peaceful, non-ally neutral relationship
    Unally, // 4 ewww traitor, applies the performance hit
}
