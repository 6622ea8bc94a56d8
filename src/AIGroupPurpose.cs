/*
 * Names whether an AI group defends or attacks, with Defending as 0.
 */
using UnityEngine;

public enum AIGroupPurpose
{
    Defending,
    Attacking
}
