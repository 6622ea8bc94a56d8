using System;
using UnityEngine;

/// <summary>
/// Random is 0, so a default value is never a real school.
/// </summary>
public enum MagicSchool
{
    Random, // == 0, NEVER use this, this is just used in RpcInvokeSkill to avoid bit shifting overflow exceptions with null
    Arcane, // == 1
    Eldritch,
    Life,
    Death
}
