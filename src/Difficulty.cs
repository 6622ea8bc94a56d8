/*
 * Five difficulty levels, rising from Peaceful at 0 to Extreme at 4.
 */
using UnityEngine;

public enum Difficulty
{
    Peaceful, // == 0
    Easy, // == 1
    Normal, // == 2
    Hard, // == 3
    Extreme // == 4
}
