/*
 * Moves a selected group of units to a tile as an order that runs on its execution tick.
 * CanBeProcessed first filters the unit list and may retarget the destination for special
 * buildings: corpse carts into a fleshworks, a transporter into an entrance, or conquerors onto a
 * garrisoned building, which sets attackingTower. Process then issues the matching moves or
 * garrison registrations and sets attack modes. For ordinary moves it calls Move, which lays the
 * units out in a formation facing the ordered direction. Order callbacks fire at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Order_Move : BaseUnitOrder
{
    /// <summary>
    /// Can be replaced before any unit moves: CanBeProcessed may switch it to the building's anchor
    /// tile, and Process may switch it to the nearest walkable tile.
    /// </summary>
    private Tile destination;
    private bool attackMove;
    private string formationShape;
    private Direction direction;

    /// <summary>
    /// Set by CanBeProcessed when conquerors are sent at a garrisoned building. Process then
    /// handles the units through the garrison and skips the formation Move.
    /// </summary>
    private bool attackingTower;
    
    public Order_Move(int executionTick, int factionId, List<Unit> units, Tile tile, bool attackMove, string formationShape, Direction direction) : base(executionTick, factionId, units)
    {
        destination = tile;
        this.attackMove = attackMove;
        this.formationShape = formationShape;
        this.direction = direction;
    }

    /// <summary>
    /// Edits units and destination in place. Request.TryProcess calls it just before Process on the
    /// same tick, and Process relies on the list and tile it leaves behind. Returns false, so
    /// nothing happens, when no usable unit remains.
    /// </summary>
    protected override bool CanBeProcessed()
    {
        if(destination == null)
        {
            return false;
        }

        // Units with zero or negative speed cannot move, so they are dropped whatever the faction.
        Misc.TrimList(units, (Unit u) => u.speed <= 0);
        // Orders from the neutral passive faction keep units of any faction. Other factions lose
        // units they do not own or cannot control.
        if (factionId != Faction.NeutralPassive.Id)
        {
            Misc.TrimList(units, (Unit u) => u.Faction != Faction.AllFactions[factionId] || u.IsUncontrollable());
            
            if(units.Count == 0)
            {
                return false;
            }
        }

        if (destination.building != null)
        {
            // A fleshworks accepts only corpse carts. Every other unit is removed, and the order
            // runs if at least one cart is left.
            if(destination.building.classification == BuildingClass.Fleshworks)
            {
                for(int i = 0; i < units.Count;)
                {
                    if(!units[i].HasComponent<CorpseCart>())
                    {
                        units.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
                return units.Count > 0;
            }

            //if queueing into an entrance, transport units can proceed through it.
            Unit transporter = null;
            // Relies on BuildingClass ordering: classifications up to Storehouse count as
            // entrances that a transporter may go through.
            if (destination.building.classification <= BuildingClass.Storehouse)
            {
                for (int i = 0; i < units.Count; i++)
                {
                    if (units[i].HasComponent<Transporter>())
                    {
                        transporter = units[i];
                        break;
                    }
                }
            }
            // The first transporter found becomes the only unit in the order. The destination
            // becomes the building's anchor tile so the transporter walks into the entrance.
            if (transporter != null)
            {
                units.Clear();
                units.Add(transporter);
                destination = destination.building.tile;
                return true;
            }

            //If attacking an enemy structure, modify the orders so that those who can will. Otherwise it's for defence and we want them around the thing.
            Garrison garrison;
            if (destination.building.TryGetComponent<Garrison>(out garrison))
            {
                // Only own buildings and buildings of factions at war with us qualify. Garrisoned
                // buildings of other factions fall through to a normal move.
                if (destination.building.Faction == Faction.AllFactions[factionId] || destination.building.Faction.IsAtWarWith(Faction.AllFactions[factionId]))
                {
                    bool conqueror = false;
                    for (int i = 0; i < units.Count; i++)
                    {
                        if (units[i].HasClassification(UnitClass.Conqueror))
                        {
                            conqueror = true;
                            break;
                        }
                    }
                    if (conqueror)
                    {
                        //If there are siege weapons in the group intended to defend frame the building, forget the rest.
                        if (!garrison.IsEmpty && !destination.building.Faction.IsAllyOf(Faction.AllFactions[factionId]))
                        {
                            // An occupied garrison of a non-ally is assaulted by the conquerors
                            // alone.
                            Misc.TrimList(units, (Unit u) => !u.HasClassification(UnitClass.Conqueror));
                        }
                        else
                        {
                            // An empty or allied garrison also keeps just the conquerors, then
                            // caps them by the free melee and ranged slots.
                            Misc.TrimList(units, (Unit u) => !u.HasClassification(UnitClass.Conqueror));
                            // Units are admitted in list order while their kind still has room.
                            // Example: with 2 melee slots and 1 ranged slot, the units melee,
                            // ranged, ranged, melee become melee, ranged, melee, because the
                            // second ranged unit is removed.
                            int remainingMelee = garrison.SpaceForMelee;
                            int remainingRanged = garrison.SpaceForRanged;

                            //We don't actually TryEngage anything here until we are on the same tile as them, however, we don't need to compute paths for as many units just to have it recalc when we get adjacent.
                            for (int i = 0; i < units.Count;)
                            {
                                if (units[i].HasClassification(UnitClass.Ranged))
                                {
                                    if (remainingRanged <= 0)
                                    {
                                        units.RemoveAt(i);
                                    }
                                    else
                                    {
                                        remainingRanged--;
                                        i++;
                                    }
                                }
                                else if (remainingMelee <= 0)
                                {
                                    units.RemoveAt(i);
                                }
                                else
                                {
                                    remainingMelee--;
                                    i++;
                                }

                                // The scan stops as soon as both capacities reach zero.
                                if (remainingMelee <= 0 && remainingRanged <= 0)
                                {
                                    break;
                                }
                            }
                        }                        
                        // Retargets to the building's anchor tile; attackingTower switches Process
                        // over to garrison handling.
                        destination = destination.building.tile;
                        attackingTower = true;                        
                    }
                }
            }
        }
        return units.Count > 0;
    }

    protected override void Process()
    {
        bool transporterEntering = false;
        // A lone transporter left by CanBeProcessed walks straight into the entrance tile and
        // skips the walkability adjustment below.
        if(units.Count == 1)
        {
            Building b = destination.building;
            if(b != null && b.classification <= BuildingClass.Storehouse && units[0].HasComponent<Transporter>())
            {
                units[0].MoveTo(destination, false, "Walk");
                transporterEntering = true;
            }
        }
        if (!transporterEntering)
        {
            // After CanBeProcessed every unit here is a cart. They go to the fleshworks' anchor
            // tile and the method returns early, so attack mode, AbandonFight and order callbacks
            // are not applied to them.
            if(destination.building != null && destination.building.classification == BuildingClass.Fleshworks && units[0].HasComponent<CorpseCart>())
            {
                for(int i = 0; i < units.Count; i++)
                {
                    units[i].MoveTo(destination.building.tile, false, "Walk");
                }
                return;
            }
            if (attackingTower)
            {
                Garrison destGarrison = destination.building.GetComponent<Garrison>();
                // Against a non-allied building, ranged units move to its outside tile. Melee
                // units whose tile equals their nextTile and has an edge to the target pull an
                // enemy out of the garrison. The rest walk to the target tile.
                if (!destination.building.Faction.IsAllyOf(Faction.AllFactions[factionId]))
                {
                    for (int i = 0; i < units.Count; i++)
                    {
                        Unit u = units[i];
                        if (u.HasClassification(UnitClass.Ranged))
                        {
                            u.MoveTo(destination.building.outsideTile, false, "Walk");
                        }
                        else if (u.tile == u.nextTile && u.tile.edges.Contains(destination))
                        {
                            u.PullEnemyOutOfGarrison(destination.building, destGarrison);
                        }
                        else
                        {
                            u.MoveTo(destination, false, "Walk");
                        }
                    }
                }
                else
                {
                    // When the building's faction is an ally, units are registered in its garrison
                    // as ranged or melee instead of being given a move.
                    for(int i = 0; i < units.Count; i++)
                    {
                        if(units[i].HasClassification(UnitClass.Ranged))
                        {
                            destGarrison.RegisterRanged(units[i], false);
                        }
                        else
                        {
                            destGarrison.RegisterMelee(units[i], false);
                        }
                    }
                }
            }
            else if (destination.MovementCost == 0 || destination.edges == null || destination.edges.Count == 0 || destination.building != null)
            {
                // A tile that cannot be stood on is swapped for the nearest walkable tile, judged
                // for the first unit. That covers zero movement cost, no edges, or a building on
                // the tile.
                destination = Misc.GetNearestWalkableTile(destination, units[0]);
            }
        }
        for (int i = 0; i < units.Count; i++)
        {
            // Units already fighting get the default mode even on an attack-move. AbandonFight is
            // called on every unit in the list.
            units[i].attackMode = (attackMove && units[i].State != State.Fighting) ? AttackOrderMode.AttackMove : AttackOrderMode.Default;
            units[i].AbandonFight(true);
        }
        // Garrison units were handled above, so only the other cases lay out a formation.
        if (!attackingTower)
        {
            Move();
        }
        for (int i = 0; i < units.Count; i++)
        {
            units[i].TriggerOrderCallback();
        }
    }

    /// <summary>
    /// Picks one tile per unit in a grid of width by depth, rotated to the ordered direction around
    /// the destination. It then sends units to those tiles and sets each soldier's facing.
    /// </summary>
    private void Move()
    {
        if (units.Count == 1)
        {
            units[0].MoveTo(destination, false, "Walk");
            Soldier s;
            if (units[0].TryGetComponent<Soldier>(out s))
            {
                s.orderedDirection = direction;
            }
            return;
        }

        int width;
        int depth;

        // Square uses Misc.SquareRoot of the unit count for the width and one more row for the
        // depth.
        if (formationShape == "Square")
        {
            width = Misc.SquareRoot(units.Count);
            depth = width + 1;
        }
        else if (formationShape == "Rectangle")
        {
            // Rectangle widens the side by half. Example: a square root of 4 gives extra 2, width
            // 6 and depth 6 - 2 + 1 = 5.
            width = depth = Misc.SquareRoot(units.Count);
            int extra = width / 2;
            width += extra;
            depth = width - extra + 1;
        }
        else if (formationShape == "Line")
        {
            width = units.Count;
            depth = 1;
        }
        else
        {
            // An unknown shape logs an error and moves no unit. Process still triggers the
            // callbacks afterwards.
            UnityEngine.Debug.LogError("EXCEPTION: " + formationShape + " is an invalid formation shape");
            return;
        }

        List<Tile> tiles = new List<Tile>();

        // Column offsets j - limit are centred on the destination.
        int limit = width / 2;

        // Row i moves back from the front row and column j runs across it. Each direction maps (i,
        // j) to a different x, y offset.
        for (int i = 0; i < depth; i++)
        {
            for (int j = 0; j < width; j++)
            {
                Location topRight;
                
                //if I can build a big box of tiles around the selected tile, I'll have larger groups do what they can.
                //I want them to spawn there if possible but to not be obstructed if they cannot.

                if (direction == Direction.NE)
                {
                    // Example for NE with width 3 (limit 1): row 0 gives offsets (0,-1), (0,0),
                    // (0,1), and row 1 gives (-1,-1), (-1,0), (-1,1).
                    topRight = new Location(-i, -limit + j);
                }
                else if (direction == Direction.SE)
                {
                    topRight = new Location(limit - j, -i);
                }
                else if (direction == Direction.SW)
                {
                    topRight = new Location(i, limit - j);
                }
                else if (direction == Direction.NW)
                {
                    topRight = new Location(-limit + j, i);
                }
                else if (direction == Direction.N)
                {
                    // N, E, S and the final case change both axes per column and per row, so the
                    // grid lies along tile diagonals.
                    topRight = new Location(- limit + j - i, - limit + j + i);
                }
                else if (direction == Direction.E)
                {
                    topRight = new Location(limit - j - i, - limit + j - i);
                }
                else if (direction == Direction.S)
                {
                    topRight = new Location(limit - j + i, limit - j - i);
                }
                else
                {
                    // Any direction not matched above uses this mapping.
                    topRight = new Location(- limit + j + i, limit - j + i);
                }

                Tile t;
                // Slots that are off the map or hold a building are skipped, so fewer tiles than
                // units may be found.
                if (World.me.TryGetTile(destination.X + topRight.x, destination.Y + topRight.y, out t))
                {
                    if (t.building == null)
                    {
                        tiles.Add(t);
                    }
                }

                if (tiles.Count == units.Count)
                {
                    break;
                }
            }
            if (tiles.Count == units.Count)
            {
                break;
            }
        }

        //If there are more than 4 units, they should be ordered by their distance to the centre of this formation.
        if (tiles != null && tiles.Count > 4)
        {
            // With more than 4 slots, tiles are sorted by distance to the middle collected slot.
            // Earlier units in the list therefore take the central tiles.
            Tile center = tiles[tiles.Count / 2];
            tiles = tiles.OrderBy(t => t.DistanceTo(center)).ToList();
        }

        // Units beyond the number of collected tiles receive no move.
        for (int i = 0; i < tiles.Count && i < units.Count; i++)
        {
            units[i].MoveTo(tiles[i], false, "Walk");
            Soldier s;
            if (units[i].TryGetComponent<Soldier>(out s))
            {
                s.orderedDirection = direction;
            }
        }
    }
}
