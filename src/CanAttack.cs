using System;
using UnityEngine;

/// <summary>
/// Describes what kind of targets a certain attack or skill can hit
/// </summary>
[Flags]
public enum CanAttack
{
    /// <summary>
    /// The values are powers of two, so Unit | Building (3) means both kinds of target.
    /// </summary>
    Unit = 1,
    Building = 2
}
