/*
 * Defines a trigger action that carries out one world change, chosen by an ActFunc value.
 * ChangeFunction stores the function and sizes the slot arrays i and s with defaults; Invoke later
 * reads fixed slots of those arrays to act through World.me, Faction.AllFactions and the fog
 * manager. Most object cases share one pattern: a non-negative id slot picks one building or unit
 * through World.me.idManager, otherwise the corner slots i[0..3] give a rectangle that
 * IterateOverArea walks tile by tile, with MatchesConditions filtering each tile's objects.
 * ChangeFunction must run for a function before Invoke, since Invoke indexes the arrays directly.
 */
using System;
using System.Collections.Generic;

namespace Valritec.Triggers
{
    [Serializable]
    public class Action : Function
    {
        /// <summary>
        /// Selects the branch taken by both ChangeFunction and Invoke; it is set only through
        /// ChangeFunction here, so the array sizes and the function stay in step.
        /// </summary>
        public ActFunc function;
        /// <summary>
        /// The position of each name is the operation code that ApplyOperator understands: Set 0,
        /// Add 1, Substract 2, Multiply 3, Divide 4.
        /// </summary>
        public static List<string> operators = new List<string>()
        { "Set", "Add", "Substract", "Multiply", "Divide" };
        /// <summary>
        /// Invoke turns slot i[8] of Issue_order_to_object into one of these names by index; only
        /// "Move", "Attack move", "Stop" and "Train unit" are acted on by the IssueOrder overloads.
        /// </summary>
        public static List<string> objectOrders = new List<string>()
        { "Move", "Attack move", "Stop", "Train unit", "Cancel training" };
        /// <summary>
        /// Change_object_property reads its property name from this list by index i[6]; buildings
        /// have no "Hunger" branch in their ChangeProperty overload.
        /// </summary>
        public static List<string> objectProperties = new List<string>()
        { "Max hit points", "Hit points", "Hunger" };

        public void ChangeFunction(ActFunc function)
        {
            // Both arrays are cleared first, so a function whose case leaves one of them untouched
            // ends up with that array null rather than keeping the previous function's array.
            i = null;
            s = null;
            this.function = function;
            switch (function)
            {
                case ActFunc.Enable_trigger:
                case ActFunc.Disable_trigger:
                    s = new string[1] { null };
                    break;
                case ActFunc.Create_object:
                case ActFunc.Create_construction_plan:
                    // Slots 0 to 3 start at -1 so Invoke's checks against -1 see an unset area;
                    // slot 4 is a faction index into Faction.AllFactions and starts at faction 0.
                    i = new int[5] { -1, -1, -1, -1, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Destroy_object:
                case ActFunc.Remove_object:
                    // Layout read by Invoke: i[0..3] area corners, i[4] object id, i[5] passed to
                    // MatchesConditions, i[6] kind selector (0 both, 1 units, 2 buildings); s[0]
                    // is the other MatchesConditions argument.
                    i = new int[7] { -1, -1, -1, -1, -1, -1, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Issue_order_to_object:
                    // i[4] and i[5] are the order's target location, i[6] a single object id, i[7]
                    // the MatchesConditions argument and i[8] the index into objectOrders; s[1]
                    // carries the unit type for "Train unit".
                    i = new int[9] { -1, -1, -1, -1, -1, -1, -1, -1, 0 };
                    s = new string[2] { null, null };
                    break;
                case ActFunc.Change_ware_amount:
                    i = new int[8] { -1, -1, -1, -1, -1, -1, 0, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Change_var_with_value:
                    i = new int[2] { 0, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Change_var_with_var:
                    i = new int[1] { 0 };
                    s = new string[2] { null, null };
                    break;
                case ActFunc.Faction_defeat:
                case ActFunc.Faction_victory:
                    i = new int[1] { -1 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Create_effect:
                    i = new int[5] { -1, -1, -1, -1, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Destroy_effect:
                    i = new int[4] { -1, -1, -1, -1 };
                    break;
                case ActFunc.Change_object_faction:
                    i = new int[7] { -1, -1, -1, -1, -1, -1, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Change_object_property:
                    // i[6] indexes objectProperties, i[7] is an operator code for ApplyOperator
                    // and i[8] its operand, so the default is a Set of property 0 to value 0.
                    i = new int[9] { -1, -1, -1, -1, -1, -1, 0, 0, 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Change_object_name:
                    i = new int[6] { -1, -1, -1, -1, -1, -1 };
                    s = new string[2] { null, null };
                    break;
                case ActFunc.Enable_object_for_faction:
                case ActFunc.Disable_object_for_faction:
                    i = new int[1] { 0 };
                    s = new string[1] { null };
                    break;
                case ActFunc.Unmask_area:
                case ActFunc.Reveal_area:
                case ActFunc.Unreveal_area:
                    i = new int[5] { -1, -1, -1, -1, 0 };
                    break;
                case ActFunc.Move_camera_to_location:
                    // i[0] and i[1] are the tile coordinates and i[2] the faction whose local
                    // player gets the camera move.
                    i = new int[3] { -1, -1, 0 };
                    break;
                case ActFunc.Create_dialogue:
                    s = new string[3] { null, null, null };
                    break;
                case ActFunc.Enable_all_objects_for_faction:
                case ActFunc.Disable_all_objects_for_faction:
                    i = new int[1] { 0 };
                    break;
                case ActFunc.Remove_doodads:
                    i = new int[4] { -1, -1, -1, -1 };
                    break;
                case ActFunc.Change_faction_relations:
                    // Read as source faction i[0], target faction i[1] and interaction type i[2];
                    // unlike most area slots none of these start at -1, so the i[0] != -1 check in
                    // Invoke passes by default.
                    i = new int[3] { 0, 0, 0 };
                    break;
                case ActFunc.Send_message:
                case ActFunc.Set_building_on_fire:
                    break;
            }
        }

        /// <summary>
        /// Returns true when the action ran or when the branch has nothing to report, and false
        /// when its inputs are unusable; any function without a case falls through to the final
        /// false.
        /// </summary>
        public virtual bool Invoke()
        {
            switch (function)
            {
                case ActFunc.Enable_trigger:
                    // A missing trigger name is not treated as a failure; the action still returns
                    // true.
                    if (World.me.FindTrigger(s[0]) is Trigger trigger)
                    {
                        trigger.Activate();
                    }
                    return true;

                case ActFunc.Disable_trigger:
                    if (World.me.FindTrigger(s[0]) is Trigger trigger1)
                    {
                        trigger1.Deactivate();
                    }
                    return true;

                case ActFunc.Create_object:
                case ActFunc.Create_construction_plan:
                    // Picks the owner before the prototype lookup, so an out-of-range i[4] throws
                    // even when s[0] names no prototype.
                    var f0 = Faction.AllFactions[i[4]];
                    // Prototype tables are tried in a fixed order, building then unit then
                    // tilework, so a name present in several tables always creates a building; the
                    // flag passed is true only for Create_object, false for
                    // Create_construction_plan.
                    if (Prototypes.buildingPrototypes.ContainsKey(s[0]))
                    {
                        IterateOverArea(t => World.me.CreateBuilding(f0, s[0], t, function == ActFunc.Create_object, false, 0), i[0], i[1], i[2], i[3]);
                    }
                    else if (Prototypes.unitPrototypes.ContainsKey(s[0]))
                    {
                        IterateOverArea(t => World.me.CreateUnit(f0, s[0], t, 0), i[0], i[1], i[2], i[3]);
                    }
                    else if (Prototypes.tileworkPrototypes.ContainsKey(s[0]))
                    {
                        IterateOverArea(t => World.me.CreateTilework(f0, s[0], t, function == ActFunc.Create_object, 0), i[0], i[1], i[2], i[3]);
                    }
                    else
                    {
                        return false;
                    }
                    return true;

                case ActFunc.Destroy_object:
                case ActFunc.Remove_object:
                    // An object id takes precedence over the area; with both set, only the single
                    // object is affected.
                    if (i[4] != -1)
                    {
                        // The building lookup is tried before the unit lookup, and an id matching
                        // neither makes the action return false.
                        if (World.me.idManager.TryGet(i[4], out Building b))
                        {
                            if (function == ActFunc.Destroy_object)
                            {
                                b.Destroy();
                            }
                            else
                            {
                                b.Remove();
                            }
                        }
                        else if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            if (function == ActFunc.Destroy_object)
                            {
                                u.Destroy();
                            }
                            else
                            {
                                u.Remove();
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (i[0] != -1)
                    {
                        IterateOverArea(t =>
                        {
                            // Units and buildings are checked separately, so with kind 0 a tile
                            // can lose both its unit and its building in one pass.
                            if (i[6] == 0 || i[6] == 1)
                            { //unit
                                // A kind selector outside 0 to 2 matches neither block, so the
                                // area pass touches nothing but still returns true.
                                if (MatchesConditions(t.unit, i[5], s[0]))
                                {
                                    if (function == ActFunc.Destroy_object)
                                    {
                                        t.unit.Destroy();
                                    }
                                    else
                                    {
                                        t.unit.Remove();
                                    }
                                }
                            }
                            if (i[6] == 0 || i[6] == 2)
                            { //building
                                if (MatchesConditions(t.building, i[5], s[0]))
                                {
                                    if (function == ActFunc.Destroy_object)
                                    {
                                        t.building.Destroy();
                                    }
                                    else
                                    {
                                        t.building.Remove();
                                    }
                                }
                            }

                        }, i[0], i[1], i[2], i[3]);
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ActFunc.Issue_order_to_object:

                    // The index is read before any other check, so i[8] must be a valid
                    // objectOrders index even when no target is set.
                    var order = objectOrders[i[8]];
                    // Move orders need a target location; i[4] still at its -1 default means none
                    // was chosen.
                    if (i[4] == -1 && (order == "Move" || order == "Attack move"))
                    {
                        return false; //can't move a building
                    }

                    if (i[6] != -1)
                    {
                        // A dead unit with this id is skipped and the id is tried as a building
                        // instead.
                        if (World.me.idManager.TryGet(i[6], out Unit u) && u.State != State.Dead)
                        {
                            IssueOrder(order, new List<Unit>() { u }, s[1], i[4], i[5]);
                        }
                        else if (World.me.idManager.TryGet(i[6], out Building b))
                        {
                            IssueOrder(order, b, s[1], i[4], i[5]);
                        }
                    }
                    else if (i[0] != -1)
                    {
                        // Matching units are collected across the whole area and sent as one
                        // order, while matching buildings are ordered one at a time as they are
                        // found.
                        var units = new List<Unit>();
                        IterateOverArea(t =>
                        {
                            // Because of the else, a tile whose unit matches never also orders its
                            // building on that same tile.
                            if (MatchesConditions(t.unit, i[7], s[0]))
                            {
                                units.Add(t.unit);
                            }
                            else if (MatchesConditions(t.building, i[7], s[0]))
                            {
                                IssueOrder(order, t.building, s[1], i[4], i[5]);
                            }
                        }, i[0], i[1], i[2], i[3]);
                        // Called even when nothing matched; the List overload ignores an empty
                        // list.
                        IssueOrder(order, units, s[1], i[4], i[5]);
                    }
                    else
                    {
                        return false;
                    }
                    return true;

                case ActFunc.Change_var_with_value:
                    return World.me.ChangeVariable(s[0], i[0], i[1]);

                case ActFunc.Change_var_with_var:
                    // Using a variable as its own source is refused and returns false.
                    if (s[0] != s[1])
                    {
                        Variable v = null;

                        // The source variable is looked up in the current campaign first and only
                        // falls back to the world's variables when the campaign has none by that
                        // name.
                        if (Campaign.currCampaign != null)
                        {
                            v = Campaign.currCampaign.FindVariable(s[1]);
                        }

                        if (v == null)
                        {
                            v = World.me.FindVariable(s[1]);
                        }

                        // A missing source variable makes the action fail without calling
                        // ChangeVariable.
                        return v != null && World.me.ChangeVariable(s[0], i[0], v.value);
                    }
                    return false;

                case ActFunc.Faction_defeat:
                case ActFunc.Faction_victory:
                    // The bool is true for victory and false for defeat; s[0] is passed through to
                    // the faction unchanged.
                    Faction.AllFactions[i[0]].ChangeState(function == ActFunc.Faction_victory, s[0]);
                    return true;

                case ActFunc.Create_effect:
                    if (i[0] == -1) return false;
                    IterateOverArea(t =>
                        World.me.CreateEffect(t, (ushort)i[4], s[0]), i[0], i[1], i[2], i[3]);
                    return true;

                case ActFunc.Destroy_effect:
                    if (i[0] == -1) return false;
                    IterateOverArea(t =>
                        World.me.DestroyEffect(t), i[0], i[1], i[2], i[3]);
                    return true;

                case ActFunc.Change_object_property:

                    var property = objectProperties[i[6]];

                    //check for division by 0
                    if (i[7] == 4 && i[8] == 0)
                    {
                        World.me.SendGenericNotification(string.Format("<color=red>EXCEPTION: {0}::Division by 0</color>", function));
                        return false;
                    }
                    if (i[4] != -1)
                    {
                        // As in Destroy_object, a building with this id is preferred over a unit
                        // with the same id; an id matching neither is ignored and the action still
                        // returns true.
                        if (World.me.idManager.TryGet(i[4], out Building b))
                        {
                            ChangeProperty(property, b, i[7], i[8]);
                        }
                        else if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            ChangeProperty(property, u, i[7], i[8]);
                        }
                    }
                    else if (i[0] != -1)
                    {
                        IterateOverArea(t =>
                           {
                               // Unlike the Issue_order branch, both checks run, so a tile can
                               // have its unit and its building changed in one pass.
                               if (MatchesConditions(t.unit, i[5], s[0]))
                               {
                                   ChangeProperty(property, t.unit, i[7], i[8]);
                               }

                               if (MatchesConditions(t.building, i[5], s[0]))
                               {
                                   ChangeProperty(property, t.building, i[7], i[8]);
                               }
                           }, i[0], i[1], i[2], i[3]);
                    }
                    else
                    {
                        return false;
                    }
                    return true;

                case ActFunc.Change_object_faction:
                    // The new faction is looked up before the target checks, so i[6] must index
                    // Faction.AllFactions even if the action then returns false.
                    var changeTo = Faction.AllFactions[i[6]];
                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Building b))
                        {
                            b.Faction = changeTo;
                        }
                        else if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            u.Faction = changeTo;
                        }
                    }
                    else if (i[0] != -1)
                    {
                        IterateOverArea(t =>
                        {
                            if (MatchesConditions(t.unit, i[5], s[0]))
                            {
                                t.unit.Faction = changeTo;
                            }

                            if (MatchesConditions(t.building, i[5], s[0]))
                            {
                                t.building.Faction = changeTo;
                            }
                            // Only this case also checks the tile's tilework, so tileworks can
                            // change faction by area but not by id.
                            if (MatchesConditions(t.tilework, i[5], s[0]))
                            {
                                t.tilework.Faction = changeTo;
                            }
                        }, i[0], i[1], i[2], i[3]);
                    }
                    else
                    {
                        return false;
                    }
                    return true;

                case ActFunc.Change_object_name:
                    // Fails only when neither an id nor an area is set.
                    if (i[0] == -1 && i[4] == -1) return false;
                    if (i[4] >= 0)
                    {
                        // The id path looks for units only; an id naming a building leaves it
                        // unnamed and still returns true.
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            u.Name = s[1];
                        }
                    }
                    else
                    {
                        IterateOverArea(t =>
                        {
                            if (MatchesConditions(t.unit, i[5], s[0]))
                            {
                                t.unit.Name = s[1];
                            }
                        }, i[0], i[1], i[2], i[3]);
                    }
                    return true;

                case ActFunc.Enable_object_for_faction:
                    // A null or empty object name fails before the faction is looked up.
                    if (string.IsNullOrEmpty(s[0]))
                    {
                        return false;
                    }
                    Faction.AllFactions[i[0]].EnableObject(s[0]);
                    return true;

                case ActFunc.Disable_object_for_faction:
                    if (string.IsNullOrEmpty(s[0]))
                    {
                        return false;
                    }
                    Faction.AllFactions[i[0]].DisableObject(s[0]);
                    return true;

                case ActFunc.Enable_all_objects_for_faction:
                    Faction.AllFactions[i[0]].EnableAllObjects();
                    return true;

                case ActFunc.Disable_all_objects_for_faction:
                    Faction.AllFactions[i[0]].DisableAllObjects();
                    return true;

                case ActFunc.Unmask_area:

                    if (i[4] == -1)
                    {
                        return false;
                    }
                    var faction = Faction.AllFactions[i[4]];
                    IterateOverArea(t => World.me.fogManager.UnmaskTile(faction, t),
                                                       i[0], i[1], i[2], i[3]);
                    return true;

                case ActFunc.Reveal_area:
                case ActFunc.Unreveal_area:
                    if (i[4] == -1)
                    {
                        return false;
                    }
                    var f = Faction.AllFactions[i[4]];
                    // The third argument is 1 for Reveal_area and -1 for Unreveal_area; both share
                    // the faction slot i[4] and its -1 check.
                    IterateOverArea(t => World.me.fogManager.RevealTile(f, t, function == ActFunc.Reveal_area ? 1 : -1),
                                                        i[0], i[1], i[2], i[3]);
                    return true;

                case ActFunc.Move_camera_to_location:
                    if (i[0] == -1)
                    {
                        return false;
                    }
                    // Only the client whose local faction equals i[2] moves its camera, so other
                    // players' views stay where they are.
                    if (Faction.localFactionId == i[2])
                    {
                        Tile t = World.me.GetTile(i[0], i[1]);
                        // x and y come from the tile while the camera keeps its current z.
                        UnityEngine.Camera.main.transform.position = new UnityEngine.Vector3(t.PosX, t.PosY, UnityEngine.Camera.main.transform.position.z);
                    }
                    return true;

                case ActFunc.Change_ware_amount:
                    return true;

                case ActFunc.Create_dialogue:
                    // The strings are passed in the order s[0], s[2], s[1], not in slot order.
                    World.me.CreateDialogue(s[0], s[2], s[1]);
                    return true;

                case ActFunc.Remove_doodads:
                    if (i[0] != -1)
                    {
                        IterateOverArea(t =>
                        {
                            // Tiles without a doodad and doodads that are not destructible are
                            // left alone.
                            if (t.doodad != null && t.doodad.IsDestructible())
                            {
                                t.doodad.Destroy();
                            }
                        }, i[0], i[1], i[2], i[3]);
                    }
                    return true;

                case ActFunc.Change_faction_relations:
                    // A new interaction is set only while faction i[0] has none pending; otherwise
                    // the action does nothing and still returns true.
                    if (i[0] != -1 && Faction.AllFactions[i[0]].currentInteraction == InteractionType.NONE)
                    {
                        Faction.AllFactions[i[0]].currentInteraction = (InteractionType)i[2];
                        // The target faction index is narrowed to byte. Example: i = {2, 5, 1}
                        // sets faction 2's interaction to type 1 with target 5 and then processes
                        // the finishing order at the current tick.
                        Faction.AllFactions[i[0]].interactionTarget = (byte)i[1];
                        new Order_FinishInteraction(World.me.gameTick, i[0], true).TryProcess();
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only "Move", "Attack move" and "Stop" produce an order; any other name, or an empty
        /// list, does nothing. Orders are issued in the name of the neutral passive faction at the
        /// current game tick.
        /// </summary>
        private void IssueOrder(string order, List<Unit> units, string targetType, int locX, int locY)
        {
            if (units.Count > 0)
            {
                if (order == "Move" || order == "Attack move")
                {
                    var location = World.me.GetTile(locX, locY);
                    // The whole group moves to one tile in a "Square" arrangement and takes its
                    // facing from the first unit in the list.
                    new Order_Move(World.me.gameTick, Faction.NeutralPassive.Id, units, location, order == "Attack move", "Square", units[0].Direction).TryProcess();
                }
                else if (order == "Stop")
                {
                    new Order_Stop(World.me.gameTick, Faction.NeutralPassive.Id, units).TryProcess();
                }
            }
        }

        /// <summary>
        /// targetType is the unit type to train; it is enqueued once only when the building has a
        /// UnitTrainer whose trains list contains it.
        /// </summary>
        private void IssueOrder(string order, Building b, string targetType, int locX, int locY)
        {
            //ONLY train unit for buildings (for now)
            if (order == "Train unit" && b.TryGetComponent<UnitTrainer>(out var ut))
            {
                // Inside this loop i is the local counter, which hides the inherited i array for
                // the rest of the loop.
                for (int i = 0; i < ut.trains.Length; i++)
                {
                    if (ut.trains[i] == targetType)
                    {
                        ut.EnqueUnit(targetType);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the named property into oldValue, applies the operator and writes the result back
        /// to the same property. Example: Hit points 40 with operation 2 and value 15 sets 25. An
        /// unknown property name reads 0 and writes nothing.
        /// </summary>
        private void ChangeProperty(string property, Unit u, int operation, int value)
        {
            var oldValue = 0;
            if (property == "Hit points")
            {
                oldValue = u.Hitpoints;
            }
            else if (property == "Max hit points")
            {
                oldValue = u.MaxHitpoints;
            }
            else if (property == "Hunger")
            {
                oldValue = u.hunger;
            }

            oldValue = ApplyOperator(oldValue, operation, value);

            if (property == "Hit points")
            {
                u.Hitpoints = oldValue;
            }
            else if (property == "Max hit points")
            {
                u.MaxHitpoints = oldValue;
            }
            else if (property == "Hunger")
            {
                u.hunger = oldValue;
            }
        }
        /// <summary>
        /// Works like the unit overload but with no "Hunger" branch, so that property computes a
        /// value and writes it nowhere.
        /// </summary>
        private void ChangeProperty(string property, Building b, int operation, int value)
        {
            var oldValue = 0;
            if (property == "Hit points")
            {
                oldValue = b.Hitpoints;
            }
            else if (property == "Max hit points")
            {
                oldValue = b.MaxHitpoints;
            }

            oldValue = ApplyOperator(oldValue, operation, value);
            // Results above 65536 are capped; there is no lower bound, so Substract can give a
            // negative value. Example: 60000 with Add 10000 gives 70000, stored as 65536.
            if (oldValue > 65536)
            {
                oldValue = 65536;
            }

            if (property == "Hit points")
            {
                b.Hitpoints = oldValue;
            }
            else if (property == "Max hit points")
            {
                b.MaxHitpoints = oldValue;
            }
        }

        /// <summary>
        /// Operation codes follow the operators list order. Division is integer division: on 7,
        /// Divide, value 2 gives 3. A code outside 0 to 4 gives 0.
        /// </summary>
        private int ApplyOperator(int on, int operation, int value)
        {
            if (operation == 4 && value == 0) return 0; //dividing by 0 -> 0

            if (operation == 0)
            {
                return value;
            }
            else if (operation == 1)
            {
                return on + value;
            }
            else if (operation == 2)
            {
                return on - value;
            }
            else if (operation == 3)
            {
                return on * value;
            }
            else if (operation == 4)
            {
                return on / value;
            }
            return 0;
        }

        /// <summary>
        /// Action&lt;Tile&gt; here is System.Action&lt;T&gt;, since generic arity keeps it from
        /// binding to this non-generic class. The corners may be given in any order; both ranges
        /// are inclusive. Example: (5, 2, 3, 8) walks x 3 to 5 and y 2 to 8, which is 21 tiles.
        /// </summary>
        private void IterateOverArea(Action<Tile> iterator, int x1, int y1, int x2, int y2)
        {
            var x1_ = x1 > x2 ? x2 : x1;
            var x2_ = x1 > x2 ? x1 : x2;
            var y1_ = y1 > y2 ? y2 : y1;
            var y2_ = y1 > y2 ? y1 : y2;

            for (var x = x1_; x <= x2_; x++)
            {
                for (var y = y1_; y <= y2_; y++)
                {
                    iterator.Invoke(World.me.GetTile(x, y));
                }
            }
        }

        /// <summary>
        /// Same inclusive rectangle walk as the Tile overload, but it hands the raw coordinates to
        /// the callback without fetching tiles from the world.
        /// </summary>
        private void IterateOverArea(Action<int, int> iterator, int x1, int y1, int x2, int y2)
        {
            var x1_ = x1 > x2 ? x2 : x1;
            var x2_ = x1 > x2 ? x1 : x2;
            var y1_ = y1 > y2 ? y2 : y1;
            var y2_ = y1 > y2 ? y1 : y2;

            for (var x = x1_; x <= x2_; x++)
            {
                for (var y = y1_; y <= y2_; y++)
                {
                    iterator.Invoke(x, y);
                }
            }
        }
    }
}
