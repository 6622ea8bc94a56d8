/*
 * Flags where Military is 1, Score 2 and Diplomacy 4, so they combine.
 */
using System;
using UnityEngine;

[Flags]
public enum WinCondition
{
    None, // == 0
    Military,
    Score,
    Diplomacy = 4
}
