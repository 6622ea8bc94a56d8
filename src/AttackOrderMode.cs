/*
 * Three attack order kinds, numbered 0 to 2 in declaration order.
 */
using UnityEngine;

public enum AttackOrderMode
{
    Default,
    AttackMove,
    FollowEnemy 
}
