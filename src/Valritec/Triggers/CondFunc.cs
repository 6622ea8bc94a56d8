/*
 * Trigger condition kinds, each given an explicit number from 0 to 10, so reordering the members
 * would not change their values.
 */
namespace Valritec.Triggers
{
    /// <summary>
    /// Condition functions
    /// </summary>
    public enum CondFunc
    {
        /// <summary>
        /// No condition
        /// </summary>
        No_condition = 0,

        OR_condition_seperator = 1,
        Timer = 2,
        Bring_object_to_area = 3,
        Destroy_object = 4,
        Object_destroys_object = 5,
        Compare_variable_to_value = 6,
        Compare_var_to_var = 7,
        Faction_property_to_value = 8,
        Faction_defeat = 9,
        Faction_victory = 10,
    }
}
