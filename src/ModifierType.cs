using System.Linq;
using UnityEngine;
/// <summary>
/// Kinds of effect a modifier can apply to a unit. The comments give the side effects tied to some
/// entries.
/// </summary>
public enum ModifierType
{
    PhysicalAttack,
    MagicAttack,
    MoraleAttack,
    MeleeArmor,
    RangedArmor,
    MagicArmor,
    MoraleArmor,
    ExtraHitpoints,
    MovementSpeed,
    Satisfaction,
    HPChangeLethal,
    HPChangeNonLethal,
    /// <summary>
    /// Some members come with special removal rules: Disease, Poisonous and Bleedous are removed
    /// when the unit heals.
    /// </summary>
    PauseHunger, //Removes hunger - vampires and some plants
    Disease, //Should do nothing by itself, as a group with HPChangeNonLethal this gets removed when a unit is healed
    DieAt1Hitpoint, //Fetter of Finality
    PreventRegeneration,
    Accuracy,
    Uncontrollable, //Unit has been mind controlled; baseFaction is the same as current Faction
    MagicImmunity, //blocks MagicAttack
    Paused,
    Hysteria, //Caused by Mass Panic and such; causes a unit to attack the closest faction, whether ally or not + -50% morale armor
    Blinded, //Move on 3x3 chunks, -50% accuracy
    ImproveWork, //+50% work speed
    Fever, // Reduces the speed limit to casawarys speed limit
    SplashDamage, //Attack at all neighbours of the attack's target
    IgnoreArmor,
    HalfPhysicalAttack, //Leekwork
    Refugees, //Leaves battlefield and is 50% heavy armor
    Wander, // Executes a move with radius 2 of the unit's pathHome. UnitClass Plant excludes movement ability, so units with both move as if they are not a plant
    RemoveOnHit,
    Poisonous, //Remove when target heals
    Bleedous, //Remove when target heals
    Cannibalize, // small chance to steal hitpoints from an enemy target UNUSED
    DoublePhysicalAttack,
    DoubleHitpoints, //Werewolf while transformed
    Healing, DeliverMod, DuraMod, LifespanMod, // appended: buffs are saved with their modifier types by number
    
}
