/*
 * Defines an empty class with no state or behaviour.
 */
using UnityEngine;

public class Formation
{
    public Formation()
    {
    }
}
