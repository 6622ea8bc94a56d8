/*
 * Triggers fire from these conditions. Each holds a function kind plus the inherited i and s
 * parameter arrays, whose layout ChangeFunction sets. Subscribe hooks that kind's handlers onto
 * world, unit, building or tile events and adds the owning trigger's Fire to cbFireTrigger;
 * Unsubscribe removes the same hooks. Handlers filter each event against the parameters and raise
 * cbFireTrigger with this condition, while IsFulfilled polls current state so Trigger.Fire can
 * check the trigger's other conditions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valritec.Triggers
{
    /// <summary>
    /// Parameter layout for the object and area kinds: i[0..3] are the area corners x1, y1, x2, y2,
    /// with -1 for no area; i[4] is an object id or -1; i[5] is a faction id or -1 for any; i[6] is
    /// a mode (0 all, 1 units, 2 buildings and tilework); s[0] is a type filter, empty for any.
    /// </summary>
    [Serializable]
    public class Condition : Function
    {
        /// <summary>
        /// Each entry's position is the op code CompareIntegers reads, so the order must match it.
        /// </summary>
        public static List<string> operators = new List<string>()
        {
            "Equal to",
            "Not equal to",
            "Greater than",
            "Greater or equal to",
            "Less than",
            "Less or equal to"
        };
        /// <summary>
        /// Each entry's position is the property code stored in i[1] for Faction_property_to_value;
        /// only index 2, the unit count, is evaluated.
        /// </summary>
        public static List<string> fProperties = new List<string>()
        {
            "Score",
            "Resource count",
            "Unit count",
            "Building count"
        };

        /// <summary>
        /// Raised with this condition as the argument, so Trigger.Fire can skip re-checking the
        /// condition that caused the event.
        /// </summary>
        public event Action<Condition> cbFireTrigger;

        public CondFunc function;
        
        /// <summary>
        /// Drops all parameters and builds defaults for the new kind; kinds not listed, including
        /// No_condition, leave i and s null.
        /// </summary>
        public void ChangeFunction(CondFunc function)
        {
            this.function = function;
            i = null;
            s = null;

            switch (function)
            {
                case CondFunc.Bring_object_to_area:
                case CondFunc.Destroy_object:
                case CondFunc.Object_destroys_object:
                    // Area and object id start unset (-1), the faction filter matches any, and
                    // mode 0 covers every object type.
                    i = new int[] { -1, -1, -1, -1, -1, -1, 0 };
                    s = new string[1];
                    break;

                case CondFunc.Compare_variable_to_value:
                    // i[0] is the op code (0, Equal to), i[1] the value compared against, and s[0]
                    // the variable name.
                    i = new int[] { 0, 0 };
                    s = new string[1];
                    break;

                case CondFunc.Compare_var_to_var:
                    // Op code only; s[0] and s[1] name the two variables, and s[0]'s value is
                    // always on the left of the comparison.
                    i = new int[] { 0 };
                    s = new string[2];
                    break;

                case CondFunc.Faction_defeat:
                case CondFunc.Faction_victory:
                    i = new int[1];
                    break;

                case CondFunc.Timer:
                    // i[0] is the period in ticks and i[1] the countdown, which Subscribe loads
                    // from the period when it is zero.
                    i = new int[2] { 1, 0 };
                    break;

                case CondFunc.Faction_property_to_value:
                    // i[0] is the faction index, i[1] the property code, i[2] the op code and i[3]
                    // the comparison value.
                    i = new int[5];
                    break;
            }
        }

        public void Subscribe(Trigger trig)
        {
            cbFireTrigger += trig.Fire;
            
            switch (function)
            {
                case CondFunc.Bring_object_to_area:
                    // With an object id set, only a unit with that id is followed, through its
                    // tile-enter event.
                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            u.cbOnEnterTile += Invoke;
                        }
                    }
                    else
                    {
                        if (i[0] != -1)
                        {
                            int mode = i[6];
                            // Each tile inside the area reports units entering it, so the tile
                            // that raises the event already implies area membership.
                            IterateOverArea(
                                t =>
                                {
                                    if (mode == 0 || mode == 1)
                                        t.cbOnUnitEnter += Invoke;
                                }, i[0], i[1], i[2], i[3]
                            );
                            // Completion events are world-wide, so the building and tilework
                            // handlers check the area themselves.
                            if (mode == 0 || mode == 2)
                            {
                                World.me.cbBuildingCompleted += Invoke;
                                World.me.cbTileworkCompleted += Invoke;
                            }
                        }
                    }
                    break;

                case CondFunc.Destroy_object:
                    // Looks the id up as a unit first, then as a building.
                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            u.cbOnDeath += Invoke_Destroy_Object;
                        }
                        else if (World.me.idManager.TryGet(i[4], out Building b))
                        {
                            b.cbOnDestroy += Invoke;
                        }
                    }
                    else
                    {
                        if (i[0] != -1)
                        {
                            int mode = i[6];
                            // World-wide death events are hooked, and the handlers apply the
                            // filters and the area.
                            if (mode == 0 || mode == 1)
                                World.me.cbUnitDeath += Invoke_Destroy_Object;
                            if (mode == 0 || mode == 2)
                                World.me.cbBuildingDeath += Invoke;
                            if (mode == 0 || mode == 2)
                                World.me.cbTileworkDeath += Invoke;
                        }
                    }
                    break;

                case CondFunc.Object_destroys_object:
                    World.me.cbWidgetDestroysWidget += Invoke_Obj_Destroys_Obj;
                    break;
                
                case CondFunc.Timer:
                    // Keeps a countdown left from a previous subscription; one at zero or below
                    // restarts at the full period.
                    if (i[1] <= 0)
                    {
                        i[1] = i[0];
                    }
                    World.me.cbTick += Invoke;
                    break;

                case CondFunc.Compare_variable_to_value:
                case CondFunc.Compare_var_to_var:
                    World.me.cbVariableChanged += Invoke_Comparing_Variables;
                    break;

                // Only the unit count property (code 2) is hooked, to both unit creation and unit
                // death.
                case CondFunc.Faction_property_to_value:

                    // Listen to unit creation and death
                    if (i[1] == 2)
                    {
                        World.me.cbUnitCreated += Invoke_Unit;
                        World.me.cbUnitDeath += Invoke_Unit;
                    }

                    break;
            }
        }
        
        /// <summary>
        /// Finds the hooks again from the current parameters, so those must match what Subscribe
        /// saw. The timer's countdown is left as it is.
        /// </summary>
        public void Unsubscribe(Trigger trig)
        {
            cbFireTrigger -= trig.Fire;
            
            switch (function)
            {
                // Mirrors Subscribe: a specific unit or the area tiles, depending on i[4] and i[0].
                case CondFunc.Bring_object_to_area:
                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            u.cbOnEnterTile -= Invoke;
                        }
                    }
                    else if (i[0] != -1)
                    {
                        int mode = i[6];
                        IterateOverArea(
                            t =>
                            {
                                if (mode == 0 || mode == 1)
                                    t.cbOnUnitEnter -= Invoke;
                            }, i[0], i[1], i[2], i[3]
                        );
                        if (mode == 0 || mode == 2)
                        {
                            World.me.cbBuildingCompleted -= Invoke;
                            World.me.cbTileworkCompleted -= Invoke;
                        }
                    }
                    break;

                case CondFunc.Destroy_object:
                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            u.cbOnDeath -= Invoke_Destroy_Object;
                        }
                        else if (World.me.idManager.TryGet(i[4], out Building b))
                        {
                            b.cbOnDestroy -= Invoke;
                        }
                    }
                    else
                    {
                        if (i[0] != -1)
                        {
                            int mode = i[6];
                            if (mode == 0 || mode == 1)
                                World.me.cbUnitDeath -= Invoke_Destroy_Object;
                            if (mode == 0 || mode == 2)
                                World.me.cbBuildingDeath -= Invoke;
                            if (mode == 0 || mode == 2)
                                World.me.cbTileworkDeath -= Invoke;
                        }
                    }
                    break;

                case CondFunc.Object_destroys_object:
                    World.me.cbWidgetDestroysWidget -= Invoke_Obj_Destroys_Obj;
                    break;

                case CondFunc.Timer:
                    World.me.cbTick -= Invoke;
                    break;

                case CondFunc.Compare_variable_to_value:
                case CondFunc.Compare_var_to_var:
                    World.me.cbVariableChanged -= Invoke_Comparing_Variables;
                    break;

                case CondFunc.Faction_property_to_value:

                    // Listen to unit creation and death
                    if (i[1] == 2)
                    {
                        World.me.cbUnitCreated -= Invoke_Unit;
                        World.me.cbUnitDeath -= Invoke_Unit;
                    }

                    break;
            }
        }

        /// <summary>
        /// Timer tick: the countdown drops by one each tick, and on reaching zero it reloads from
        /// the period and fires. Example: a period of 3 with a countdown of 3 fires on every third
        /// tick.
        /// </summary>
        private void Invoke(int gameTick)
        {
            i[1]--;
            if (i[1] <= 0)
            {
                i[1] = i[0];
                cbFireTrigger?.Invoke(this);
            }
        }

        /// <summary>
        /// Building completed or destroyed: after the faction and type filters, fires when no area
        /// is set, or when the anchor tile or any collision tile lies inside the area.
        /// </summary>
        private void Invoke(Building obj)
        {
            if (MatchesConditions(obj, i[5], s[0]))
            {
                int x1 = i[0];
                int y1 = i[1];
                int x2 = i[2];
                int y2 = i[3];

                // x1 of -1 means no area, as when a specific building id is followed.
                bool trigger = x1 == -1 || IsPointInArea(obj.tile, x1, y1, x2, y2);
                if (!trigger)
                {
                    for (int j = 0; j < obj.collision.Length; j++)
                    {
                        if (IsPointInArea(obj.collision[j], x1, y1, x2, y2))
                        {
                            trigger = true;
                            break;
                        }
                    }
                }

                if (trigger)
                    cbFireTrigger?.Invoke(this);
            }
        }

        /// <summary>
        /// Tilework completed or destroyed: fires when the filters match and its tile lies inside
        /// the area; these events are hooked only with an area set.
        /// </summary>
        private void Invoke(Tilework obj)
        {
            if (MatchesConditions(obj, i[5], s[0])
                && IsPointInArea(obj.tile, i[0], i[1], i[2], i[3]))
            {
                cbFireTrigger?.Invoke(this);
            }
        }

        /// <summary>
        /// Unit moved: the move is ignored only when the tile left both returns true from
        /// RequiresUnitRegistration and lies inside the area, so stepping between two such tiles
        /// within the area does not fire again.
        /// </summary>
        private void Invoke(Unit obj, Tile lastTile)
        {
            if (!lastTile.RequiresUnitRegistration() || !IsPointInArea(lastTile, i[0], i[1], i[2], i[3]))
                Invoke_Unit(obj);
        }

        /// <summary>
        /// For the faction property kind, compares the faction's unit count with i[3] using op
        /// i[2]. Otherwise, without an object id the unit only has to pass the filters, since the
        /// tile that raised the event implies the area; with an id, the followed unit's tile must
        /// lie inside the area.
        /// </summary>
        private void Invoke_Unit(Unit obj)
        {
            if (function == CondFunc.Faction_property_to_value)
            {
                if (CompareIntegers(Faction.AllFactions[i[0]].myUnits.Count(), i[3], i[2]))
                {
                    cbFireTrigger?.Invoke(this);
                }
            }
            else if ((i[4] == -1 && MatchesConditions(obj, i[5], s[0])) || (i[4] != -1 && IsPointInArea(obj.tile, i[0], i[1], i[2], i[3])))
            {
                cbFireTrigger?.Invoke(this);
            }
        }

        /// <summary>
        /// Fires when the destroyer passes the filters, or has the given id, and the target fits
        /// the mode: 0 for any target, 1 for a target whose tile has no building, 2 for one whose
        /// tile has a building.
        /// </summary>
        private void Invoke_Obj_Destroys_Obj(Widget obj, Widget target)
        {
            if ((i[4] == -1 && MatchesConditions(obj, i[5], s[0])) || (i[4] != -1 && obj.Id == i[4]))
            {
                if (i[6] == 0 || (i[6] == 1 && target.tile.building == null) || (i[6] == 0 || i[6] == 2 && target.tile.building != null))
                {
                    cbFireTrigger?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Unit death: matched by the filters or by id, then accepted when no area is set or the
        /// unit's tile lies inside the area.
        /// </summary>
        private void Invoke_Destroy_Object(Unit obj)
        {
            if ((i[4] == -1 && MatchesConditions(obj, i[5], s[0])) || (i[4] != -1 && obj.Id == i[4]))
            {
                if (i[0] == -1 || IsPointInArea(obj.tile, i[0], i[1], i[2], i[3]))
                {
                    cbFireTrigger?.Invoke(this);
                }
            }
        }
        /// <summary>
        /// For var-to-var, whichever side changed, the other variable is looked up (campaign first,
        /// then world), and s[0]'s value stays on the left. Example: with s = {a, b} and op 2, a
        /// change to b while a = 5 and b = 3 fires, because 5 &gt; 3.
        /// </summary>
        private void Invoke_Comparing_Variables(Variable var)
        {
            if (function == CondFunc.Compare_variable_to_value)
            {
                if (var.name == s[0] && CompareIntegers(var.value, i[1], i[0]))
                {
                    cbFireTrigger?.Invoke(this);
                }
            }
            else if (function == CondFunc.Compare_var_to_var)
            {
                if (var.name == s[0])
                {
                    Variable var2 = null;
                    if (Campaign.currCampaign != null)
                        var2 = Campaign.currCampaign.FindVariable(s[1]);
                    if (var2 == null)
                        var2 = World.me.FindVariable(s[1]);
                    if (var2 != null && CompareIntegers(var.value, var2.value, i[0]))
                        cbFireTrigger?.Invoke(this);
                }
                else if (var.name == s[1])
                {

                    Variable var2 = null;
                    if (Campaign.currCampaign != null)
                        var2 = Campaign.currCampaign.FindVariable(s[0]);
                    if (var2 == null)
                        var2 = World.me.FindVariable(s[0]);
                    if (var2 != null && CompareIntegers(var2.value, var.value, i[0]))
                        cbFireTrigger?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Polls current state for the conditions that did not raise the event. Kinds without a
        /// case, such as Faction_defeat and Faction_victory, report false.
        /// </summary>
        public bool IsFulfilled()
        {
            switch (function)
            {
                case CondFunc.No_condition:
                    return true;

                case CondFunc.OR_condition_seperator:
                    return false;

                case CondFunc.Timer:

                    return i[1] <= 0;

                // Only a specific object can be checked. A unit must be dead; a building counts as
                // destroyed when its id is gone, it no longer occupies its tile, or its hitpoints
                // are at or below zero. Area-based destruction reports false.
                case CondFunc.Destroy_object:
                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            return u.State == State.Dead;
                        }
                        else
                        {
                            return !World.me.idManager.TryGet(i[4], out Building b) || !(b.tile.building == b && b.Hitpoints > 0);
                        }
                    }
                    return false;

                case CondFunc.Bring_object_to_area:
                    if (i[0] == -1)
                        return false;

                    int x1 = i[0];
                    int y1 = i[1];
                    int x2 = i[2];
                    int y2 = i[3];

                    if (i[4] != -1)
                    {
                        if (World.me.idManager.TryGet(i[4], out Unit u))
                        {
                            // A unit counts as inside once it has claimed its next tile in the
                            // area, not only while standing on a tile there.
                            if ((u.nextTile.unit == u && IsPointInArea(u.nextTile, x1, y1, x2, y2)) || IsPointInArea(u.tile, x1, y1, x2, y2))
                            {
                                return true;
                            }
                        }
                        else if (World.me.idManager.TryGet(i[4], out Building b))
                        {
                            if (IsPointInArea(b.tile, x1, y1, x2, y2))
                            {
                                return true;
                            }

                            for (int k = 0; k < b.collision.Length; k++)
                            {
                                if (IsPointInArea(b.collision[k], x1, y1, x2, y2))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Scans the area for a match that fits the mode. Buildings and tilework
                        // count only when complete, and mode values other than 0, 1 and 2 fall
                        // through to false.
                        if (x1 != -1)
                        {
                            if (i[6] == 0)
                                return IterateOverArea(
                                    t => { return ((t.building?.complete ?? false) && MatchesConditions(t.building, i[5], s[0])) 
                                                    || ((t.tilework?.complete ?? false) && MatchesConditions(t.tilework, i[5], s[0]))
                                                    || MatchesConditions(t.unit, i[5], s[0]); }, x1, y1, x2, y2
                                );
                            if (i[6] == 1)
                                return IterateOverArea(
                                    t => { return MatchesConditions(t.unit, i[5], s[0]); }, x1, y1, x2, y2
                                );
                            if (i[6] == 2)
                                return IterateOverArea(
                                    t => { return ((t.building?.complete ?? false) && MatchesConditions(t.building, i[5], s[0])) 
                                                    || ((t.tilework?.complete ?? false) && MatchesConditions(t.tilework, i[5], s[0])); }, x1, y1, x2, y2
                                );
                        }
                    }
                    return false;

                case CondFunc.Compare_variable_to_value:
                    Variable var = FindVariable(s[0]);
                    if (var == null) return false;
                    return CompareIntegers(var.value, i[1], i[0]);

                case CondFunc.Compare_var_to_var:
                    Variable var1 = FindVariable(s[0]);
                    if (var1 == null) return false;
                    Variable var2 = FindVariable(s[1]);
                    if (var2 == null) return false;
                    return CompareIntegers(var1.value, var2.value, i[0]);

                case CondFunc.Faction_property_to_value:
                    // Only the unit count property is evaluated; other property codes report
                    // false.
                    return i[1] == 2 ? CompareIntegers(Faction.AllFactions[i[0]].myUnits.Count(), i[3], i[2]) : false;
             }
            return false;
        }

        /// <summary>
        /// Inclusive rectangle test that accepts the corners in either order on each axis. Example:
        /// corners (5,2) and (3,4) take the second branch, so tile (4,3) is inside.
        /// </summary>
        private bool IsPointInArea(Tile t, int x1, int y1, int x2, int y2)
        {
            if (x1 <= x2 && y1 <= y2)
            {
                return t.X >= x1 && t.X <= x2 && t.Y >= y1 && t.Y <= y2;
            }
            else if (x1 >= x2 && y1 <= y2)
            {
                return t.X <= x1 && t.X >= x2 && t.Y >= y1 && t.Y <= y2;
            }
            else if (x1 <= x2 && y1 >= y2)
            {
                return t.X >= x1 && t.X <= x2 && t.Y <= y1 && t.Y >= y2;
            }
            else if (x1 >= x2 && y1 >= y2)
            {
                return t.X <= x1 && t.X >= x2 && t.Y <= y1 && t.Y >= y2;
            }
            else return t.X == x1 && t.X == x2 && t.Y == y1 && t.Y == y2;
        }

        /// <summary>
        /// Visits the normalized rectangle column by column and stops at the first tile the
        /// predicate accepts.
        /// </summary>
        private bool IterateOverArea(Func<Tile, bool> iterator, int x1, int y1, int x2, int y2)
        {
            int xStart = x1 > x2 ? x2 : x1;
            int xEnd = x1 > x2 ? x1 : x2;
            int yStart = y1 > y2 ? y2 : y1;
            int yEnd = y1 > y2 ? y1 : y2;
            for (int x = xStart; x <= xEnd; x++)
            {
                for (int y = yStart; y <= yEnd; y++)
                {
                    if (iterator(World.me.GetTile(x, y)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same traversal without an early exit, used to hook or unhook every tile in the area.
        /// </summary>
        private void IterateOverArea(Action<Tile> iterator, int x1, int y1, int x2, int y2)
        {
            int xStart = x1 > x2 ? x2 : x1;
            int xEnd = x1 > x2 ? x1 : x2;
            int yStart = y1 > y2 ? y2 : y1;
            int yEnd = y1 > y2 ? y1 : y2;
            for (int x = xStart; x <= xEnd; x++)
            {
                for (int y = yStart; y <= yEnd; y++)
                {
                    iterator(World.me.GetTile(x, y));
                }
            }
        }

        /// <summary>
        /// Campaign variables shadow world variables of the same name; returns null if neither has
        /// it.
        /// </summary>
        private Variable FindVariable(string name)
        {
            Variable var = null;
            if (Campaign.currCampaign != null)
                var = Campaign.currCampaign.FindVariable(name);
            if (var == null)
                var = World.me.FindVariable(name);
            return var;
        }

        /// <summary>
        /// Op codes follow the order of the operators list; any other code gives false.
        /// </summary>
        private bool CompareIntegers(int value, int comparedValue, int op)
        {
            if (op == 0)
                return value == comparedValue;
            else if (op == 1)
                return value != comparedValue;
            else if (op == 2)
                return value > comparedValue;
            else if (op == 3)
                return value >= comparedValue;
            else if (op == 4)
                return value < comparedValue;
            else if (op == 5)
                return value <= comparedValue;

            return false;
        }
    }
}
