namespace Valritec.Triggers
{
    /// <summary>
    /// The type of action for the act clause.
    /// </summary>
    public enum ActFunc
    {
        /// <summary>
        /// No action
        /// </summary>
        No_action = 0,

        /// <summary>
        /// Enable a previously disabled trigger.
        /// <para>...by the trigger.</para>
        /// </summary>
        Enable_trigger = 1,

        /// <summary>
        /// Disable a previously enabled trigger.
        /// <para>...by the trigger.</para>
        /// </summary>
        Disable_trigger = 2,

        /// <summary>
        /// Creates a new object in the game world.
        /// <para>...Faction: Faction to create unit for.</para>
        /// <para>...Unit: The unit/building to add to the game.</para>
        /// <para>...Location: The map coordinates to deploy the unit/building.</para>
        /// </summary>
        Create_object = 3,
        /// <summary>
        /// The explicit numbers keep each action's value fixed.
        /// </summary>
        Create_construction_plan = 4,
        Destroy_object = 5,
        Remove_object = 6,
        Create_effect = 7,
        Destroy_effect = 8,
        Issue_order_to_object = 9,
        Change_ware_amount = 10,
        Change_var_with_value = 11,
        Change_var_with_var = 12,
        Faction_defeat = 13,
        Faction_victory = 14,
        Create_dialogue = 15,
        Change_object_faction = 16,
        Change_object_property = 17,
        Change_object_name = 18,
        Enable_object_for_faction = 19,
        Disable_object_for_faction = 20,
        Unmask_area = 21,
        Reveal_area = 22,
        Unreveal_area = 23,
        Move_camera_to_location = 24,
        Enable_all_objects_for_faction = 25,
        Disable_all_objects_for_faction = 26,
        Remove_doodads = 27,
        Send_message = 28,

        /// <summary>
        /// New actions continue the numbering after Send_message (28).
        /// </summary>
        Set_building_on_fire = 29,
        Change_faction_relations = 30
    }
}
