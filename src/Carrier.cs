/*
 * Drives a worker unit through faction jobs handed out by the messenger. An idle unit first asks
 * for a workplace, which moves it there and transforms it into the inhabitant type. Otherwise it
 * asks for a Delivery. Once a delivery is active and the unit stands still on its destination,
 * Tick dispatches by kind: tilework, maintenance (repair or dousing), construction-site
 * preparation, or moving wares between buildings. The timer field is reused as the countdown for
 * every phase. Each registration, order and reservation made when a delivery starts is undone
 * either by the phase that finishes it or by AbandonAction. Save stores the delivery id and timer,
 * NewSave writes the delivery record into the saved game, and Load matches the two by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Carrier : u_Component {
    /// <summary>
    /// Null while the unit has no job. When non-null, its fields decide which branch Tick takes.
    /// </summary>
    Delivery currDelivery = null;
    /// <summary>
    /// A single countdown shared by all phases: 5 for request throttling, 48 and 64 for tilework,
    /// 28 per maintenance step, 64 per construction step and 48 per prepared tile. It is saved and
    /// restored with the unit.
    /// </summary>
    short    timer        = 0;
    
    public Carrier() {}

    public override u_Component Copy(Unit me, UnitPrototype proto) {
        return new Carrier(me);
    }

    /// <summary>
    /// Hooks the world's save event so the active delivery is written to the saved deliveries list.
    /// Die unhooks it.
    /// </summary>
    Carrier(Unit me) {
        World.me.cbOnGameSaved += NewSave;
    }

    public override void Die(Unit me) {
        // AbandonAction runs first so that the wares and registrations held by the current
        // delivery are released before the unit goes away.
        AbandonAction(me);
        World.me.cbOnGameSaved -= NewSave;
    }

    public override void Tick(Unit me, int tickCount)
    {
        if (currDelivery == null) {
            // Work is looked for only while the unit stands on a tile with graph edges, is idle
            // and has no Uncontrollable modifier.
            if (me.tile.edges != null && me.tile.edges.Count > 0 && me.State == State.Idle) {
                if (!me.HasModifier(ModifierType.Uncontrollable)) {
                    timer--;
                    
                    // This throttles requests. After a lookup the timer is 5, so the next lookup
                    // comes on the fifth qualifying tick.
                    if (timer <= 0) {
                        timer = 5;
                        
                        // A workplace takes priority, and a delivery is requested only when no
                        // habitat was offered.
                        if (!LookForWorkplace(me)) {
                            LookForDelivery(me);
                        }
                    }
                }
            }
        }
        else if (me.tile == me.destTile) {
            // Work starts only once the unit has reached its destination and is not in the middle
            // of a step.
            if (me.nextTile == me.tile) {
                // The order of these checks matters. Tilework goes first. A maintenance delivery
                // without a provider is repair or dousing at the creator. A NONE ware with a
                // creator means preparing a construction site. Everything else is a ware transfer.
                if (currDelivery.tilework != null) {
                    DoTileworkDelivery(me);
                } else if (currDelivery.maintenance && currDelivery.provider == null) {
                    DoMaintenance(me);
                } else if (currDelivery.ware == Ware.NONE && currDelivery.creator != null) {
                    PrepareBuilding(me);
                } else {
                    DoBuildingDelivery(me);
                }
            }
        }

        if (me.lifeTimer == 1) {
            // Do not remove hidden units.
            if (currDelivery != null || me.IsHidden) {
                // While a delivery is active or the unit is hidden, a lifeTimer that reached 1 is
                // pushed back to 2.
                me.lifeTimer = 2;
            }
        }
    }

    bool LookForWorkplace(Unit me) {
        var request = new WorkplaceRequest(me.tile);
        
        me.Faction.messenger.SendRequestWorkplace(request);
        
        // A non-null potentialHabitat means the messenger found a place for this unit.
        if (request.potentialHabitat != null) {
            // Roads are used only when the habitat's outside tile belongs to a road network.
            me.MoveTo(request.potentialHabitat.tile, request.potentialHabitat.outsideTile.roadNetwork != null, Constants.WalkAnimation);
            me.Transform(request.potentialHabitat.inhabitantType);
            
            request.potentialHabitat.AddInhabitant(me);
            
            me.workplace = request.potentialHabitat;

            // A cultural workplace with no jobs also registers a cultural request.
            if (me.workplace.IsCultural() && me.workplace.jobs == null) {
                // Established jobs require a request as well.
                me.RegisterCulturalRequest();
            }
            
            return true;
        }

        return false;
    }

    void LookForDelivery(Unit me) { 
        var request = new Delivery(me);
        
        me.Faction.messenger.SendRequestDelivery(request);

        // Maintenance requests skip this check. Otherwise the amount must be non-negative, and a
        // present creator must contain the ware. Unless the ware is Water, the source must also
        // hold enough: the provider when isNeeded, the creator otherwise. A missing building makes
        // the null-conditional compare null, which passes. For example, isNeeded with the provider
        // holding 3 of a wanted 5 makes 3 < 5 true, so the request is invalid.
        if (!request.maintenance) {
            var valid = request.wareAmount >= 0
                && (request.ware == Ware.NONE || request.creator?.ContainsWare(request.ware) != false)
                && (request.ware == Ware.Water || (request.isNeeded
                    ? !(request.provider?.GetWareCount(request.ware) < request.wareAmount)
                    : !(request.creator?.GetWareCount(request.ware) < request.wareAmount)));

            if (!valid) {
                // Only the first matching reason is logged, and the request is dropped before
                // anything has been registered or reserved.
                if (request.wareAmount < 0) {
                    Debug.LogError("NEGATIVE WARES DELIVERY (" + request.wareAmount + ", " + request.ware + ") (" + request.provider?.Id + " " + request.provider?.Type + ", " + request.creator?.Id + " " + request.creator?.Type + ")");
                } else if (request.ware != Ware.NONE && request.isNeeded && request.creator != null && !request.creator.ContainsWare(request.ware)) {
                    Debug.LogError("IMPOSSIBLE WARE DELIVERY (" + request.wareAmount + ", " + request.ware + ") (" + request.creator.Id + " " + request.creator.Type + ")");
                } else if (request.ware != Ware.NONE && !request.isNeeded && request.provider != null && !request.provider.ContainsWare(request.ware)) {
                    Debug.LogError("IMPOSSIBLE WARE DELIVERY (" + request.wareAmount + ", " + request.ware + ") (" + request.provider.Id + " " + request.provider.Type + ")");
                } else if (request.ware != Ware.Water && !request.isNeeded && request.creator != null && request.creator.GetWareCount(request.ware) < request.wareAmount) {
                    Debug.LogError("BUILDING HAS NO WARES FOR DELIVERY (" + request.wareAmount + ", " + request.ware + ") (" + request.creator.Id + " " + request.creator.Type + ")");
                } else if (request.ware != Ware.Water && request.isNeeded && request.provider != null && request.provider.GetWareCount(request.ware) < request.wareAmount) {
                    Debug.LogError("BUILDING HAS NO WARES FOR DELIVERY (" + request.wareAmount + ", " + request.ware + ") (" + request.provider.Id + " " + request.provider.Type + ")");
                }
                return;
            }
        }

        // If the messenger found neither a creator nor a tilework, nothing is started and the unit
        // retries after the throttle.
        if (request.creator != null || request.tilework != null) {

            // Choose the most appropriate delivery mode in case when both creator and tilework were found.
            if (request.creator != null && request.tilework != null) {
                // When both were found, the creator becomes the provider. The delivery then turns
                // into tilework that is supplied from that building.
                request.provider = request.creator;
                request.creator  = null;
            }

            // Every linked party registers the delivery. Each registration is removed when its
            // phase ends or in AbandonAction.
            request.creator?.AddDelivery(request);
            request.tilework?.AddDelivery(request);
            request.provider?.AddDelivery(request);

            if (request.creator != null) {
                if (request.provider != null) {
                    // With isNeeded the provider is the source: the creator orders the ware
                    // (except for maintenance), the provider reserves it, and the unit walks to
                    // the provider. Otherwise the roles are reversed.
                    if (request.isNeeded) {
                        if (request.ware != Ware.NONE) {
                            if (!request.maintenance) {
                                request.creator.OrderWare(request.ware, request.wareAmount);
                            }
                            request.provider.ReserveWare(request.ware, request.wareAmount);
                        }
                         me.MoveTo(request.provider.GetDeliveryTile(me), true, Constants.WalkAnimation);
                    } else {
                        request.provider.OrderWare(request.ware, request.wareAmount);
                        request.creator.ReserveWare(request.ware, request.wareAmount);
                        
                        me.MoveTo(request.creator.GetDeliveryTile(me), true, Constants.WalkAnimation);
                    }
                } else {
                    // With a creator and no provider, a complete building means maintenance. The
                    // unit walks to the nearest border tile and gets 28 ticks for the first step.
                    // An incomplete building means the unit walks onto its tile to prepare it.
                    if (request.creator.complete) {
                        me.MoveTo(Misc.GetClosestTile(me.tile, request.creator.border, true, false), false, Constants.WalkAnimation);
                        timer = 28;
                    } else {
                        me.MoveTo(request.creator.tile, false, Constants.WalkAnimation);
                    }
                }
            } else if (request.provider != null) {
              // This is the tilework-supplied case from the swap above. The timer is not reset, so
              // the 5 set by the throttle becomes the pickup wait on arrival.
              request.provider.ReserveWare(request.ware, request.wareAmount);
              me.MoveTo(request.provider.tile, request.provider.outsideTile.roadNetwork != null, Constants.WalkAnimation);
            } else {
                me.MoveTo(request.tilework.tile, false, Constants.WalkAnimation);
                // This is plain tilework with no supplier: the unit walks there and works for 48
                // ticks once it arrives.
                timer = 48;
            }

            currDelivery = request;
            // CreateId assigns the id that Save and NewSave write and that Load matches.
            currDelivery.CreateId();
        }
    }

    void DoTileworkDelivery(Unit me) {
        // Phase one of tilework: the unit waits out the timer at the provider, takes the ware,
        // unlinks the provider and walks to the tilework with 64 ticks of work ahead.
        if (me.carriedWare == Ware.NONE && currDelivery.provider != null) {
            me.State = State.Working;
            
            timer--;

            if (timer <= 0) {
                me.carriedWare = currDelivery.provider.TakeWare(currDelivery.ware, currDelivery.wareAmount);

                currDelivery.provider.RemoveDelivery(currDelivery);
                currDelivery.provider = null;

                me.MoveTo(currDelivery.tilework.tile, false, Constants.WalkAnimation);
                timer = 64;
            }
        } else if (currDelivery.provider == null) {
            if (timer > 0) {
                if (me.State != State.Working) {
                    me.Animation = Constants.PrepareAnimation;
                    me.State     = State.Working;
                }
                
                timer--;
            } else {
                // Complete the tilework.
                currDelivery.tilework.RemoveDelivery(currDelivery);
                currDelivery.tilework.Complete(null);
                currDelivery.tilework = null;

                // Reset the unit.
                me.State       = State.Idle;
                me.Animation   = Constants.IdleAnimation;
                me.carriedWare = Ware.NONE;
    
                currDelivery.carrier = null;
                currDelivery         = null;
            }
        }
    }

    void DoBuildingDelivery(Unit me) {
        // This is the pickup phase: no ware is carried yet and both ends are still linked. The
        // source link is cleared after taking the ware, so the completion branch below only sees
        // the destination. A failed MoveTo abandons the delivery.
        if (me.carriedWare == Ware.NONE && currDelivery.provider != null && currDelivery.creator != null) {
            if (currDelivery.isNeeded) {
                // A maintenance pickup heads for the creator's border with 28 ticks set. On
                // arrival, the null provider routes the unit into DoMaintenance.
                if (currDelivery.maintenance) {
                    if (!me.MoveTo(Misc.GetClosestTile(me.tile, currDelivery.creator.border, true, false), false, Constants.WalkAnimation)) {
                        AbandonAction(me);
                        return;
                    }
                    timer = 28;
                } else {
                    // Whether roads are used depends on the provider's delivery tile being on a
                    // road network.
                    if (!me.MoveTo(currDelivery.creator.GetDeliveryTile(me), currDelivery.provider.GetDeliveryTile(me)?.roadNetwork != null, Constants.WalkAnimation)) {
                        AbandonAction(me);
                        return;
                    }
                }
                me.carriedWare = currDelivery.provider.TakeWare(currDelivery.ware, currDelivery.wareAmount);

                currDelivery.provider.RemoveDelivery(currDelivery);
                currDelivery.provider = null;
            } else {
                if (!me.MoveTo(currDelivery.provider.GetDeliveryTile(me), currDelivery.provider.GetDeliveryTile(me)?.roadNetwork != null, Constants.WalkAnimation)) {
                    AbandonAction(me);
                    return;
                }

                me.carriedWare = currDelivery.creator.TakeWare(currDelivery.ware, currDelivery.wareAmount);

                currDelivery.creator.RemoveDelivery(currDelivery);
                currDelivery.creator = null;
            }
            // The destination tile stays marked as reserved work until the drop is made or the
            // delivery is abandoned.
            me.destTile.reservedWork = true;
        } else { // Complete the delivery.
            // An unfinished creator is fed by BuildBuilding, one ware at a time. The drop is
            // finished only once that returns true.
            if (currDelivery.creator != null && !currDelivery.creator.complete) {
                if (!BuildBuilding(me)) {
                    return;
                }
            } else {
                // Otherwise the whole amount is dropped at whichever end is still linked.
                // Maintenance drops nothing.
                if (currDelivery.ware != Ware.NONE && !currDelivery.maintenance) {
                    currDelivery.provider?.DropWare(currDelivery.ware, currDelivery.wareAmount);
                    currDelivery.creator?.DropWare(currDelivery.ware, currDelivery.wareAmount);
                }
            }
            me.carriedWare = Ware.NONE;

            me.destTile.reservedWork = false;

            if (me.IsHidden) {
                // A hidden unit is inside a building, so it leaves through that building's quit
                // tile instead of going idle in place.
                me.MoveTo(me.tile.building.GetQuitDeliveryTile(me), false, Constants.WalkAnimation);
            } else {
                me.State     = State.Idle;
                me.Animation = Constants.IdleAnimation;
            }

            currDelivery.provider?.RemoveDelivery(currDelivery);
            currDelivery.creator?.RemoveDelivery(currDelivery);
            currDelivery.carrier = null;
            currDelivery         = null;
        }
    }

    /// <summary>
    /// On the first call the unit switches to working and faces the creator, either directly or
    /// through a neighbour tile belonging to it. Every 64 ticks one ware is dropped. For example,
    /// an amount of 3 drops at 64, 128 and 192 ticks and returns true at 256. The method also
    /// returns true early if the creator becomes complete.
    /// </summary>
    bool BuildBuilding(Unit me) {
        if (me.State != State.Working) {
            me.State = State.Working;
            
            if (currDelivery.creator.tile.IsAdjacentTo(me.tile, false)) {
                me.Direction = me.tile.DirectionTo(currDelivery.creator.tile);
            } else {
                Tile[] neighbours = me.tile.GetNeighbours(false, false);

                for (int z = 0; z < neighbours.Length; z++) {
                    if (neighbours[z]?.building == currDelivery.creator) {
                        me.Direction = me.tile.DirectionTo(neighbours[z]);
                        break;
                    }
                }
            }
            
            me.Animation = Constants.WorkAnimation;
            timer        = 64;
        }

        timer--;

        if (timer <= 0) {
            timer = 64;

            if (currDelivery.wareAmount > 0) {
                currDelivery.creator.DropWare(currDelivery.ware, 1);
                currDelivery.wareAmount--;
            } else {
                return true;
            }
        }

        return currDelivery.creator.complete;
    }

    void PrepareBuilding(Unit me) {
        // Every 48 ticks the current tile is assigned to the creator and the pathfinding graph is
        // rebuilt there. The unit then steps to the next unprepared tile. A unit occupying that
        // tile is asked to move aside, and graphics pause while the timer stays at 0, so the step
        // is retried on the next tick.
        if (me.tile == me.destTile) {
            if (me.State != State.Working) {
                me.State     = State.Working;
                me.Animation = Constants.PrepareAnimation;
                timer        = 48;
            }

            timer--;
            
            if (timer <= 0) {
                me.tile.building = currDelivery.creator;
                World.me.graph.RegenerateGraphAt(me.tile);

                Tile empty = currDelivery.creator.GetUnpreparedTile();

                // When no tile is left unprepared, the unit is placed on the outside tile, or else
                // on the first border tile that accepts it, which ends the delivery.
                if (empty == null) {
                    if (SetPositionTo(me, currDelivery.creator.outsideTile)) {
                        return;
                    }

                    for (int i = 0; i < currDelivery.creator.border.Length; i++) {
                        if (SetPositionTo(me, currDelivery.creator.border[i])) {
                            return;
                        }
                    }
                    
                    if (me.State == State.Working) {
                        Debug.LogError(me.Id + " is stuck in " + me.tile.X + ", " + me.tile.Y);
                    }
                    return;
                }

                if (empty.unit != null) {
                    empty.unit.MoveAside(me, empty);
                    
                    me.SendGraphicsMessage("Pause", 1);
                } else {
                    timer = 48;
                    
                    me.SendGraphicsMessage("Pause", 0);
                    
                    if (empty != null) {
                        me.SetPosition(empty, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// On a successful placement the preparation delivery is dropped. The unit goes idle unless it
    /// is already moving.
    /// </summary>
    bool SetPositionTo(Unit me, Tile t) {
        if (me.SetPosition(t, true)) { // Continue
            currDelivery.creator.RemoveDelivery(currDelivery);
            currDelivery.creator = null;
            currDelivery.carrier = null;
            currDelivery         = null;
            
            if (me.State != State.Moving) {
                me.State     = State.Idle;
                me.Animation = Constants.IdleAnimation;
            }

            return true;
        }
        
        return false;
    }

    /// <summary>
    /// On the first call the unit clears the tile reservation, faces the creator, and picks the
    /// repair or dousing animation. Every 28 ticks it either adds 5 hitpoints, capped at the
    /// maximum, or lowers fire severity by 10. For example, 90 of 100 hitpoints finishes after two
    /// steps: 95, then 100.
    /// </summary>
    void DoMaintenance(Unit me) {
        if (me.State != State.Working) {
            me.State = State.Working;
            me.tile.reservedWork = false;

            Tile[] neighbours = me.tile.GetNeighbours(false, false);

            for (int z = 0; z < neighbours.Length; z++) {
                if (neighbours[z]?.building == currDelivery.creator) {
                    me.Direction = me.tile.DirectionTo(neighbours[z]);
                    break;
                }
            }
            
            me.Animation = currDelivery.ware == Ware.NONE ? Constants.WorkAnimation : Constants.WorkAlternateAnimation;
        }

        timer--;

        if (timer <= 0) {
            timer = 28;

            var complete = false;

            if (currDelivery.ware == Ware.NONE) {
                currDelivery.creator.Hitpoints = Mathf.Min(currDelivery.creator.Hitpoints + 5, currDelivery.creator.MaxHitpoints);
                complete = currDelivery.creator.Hitpoints >= currDelivery.creator.MaxHitpoints;
            } else {
                currDelivery.creator.ChangeFireSeverity(-10);
                complete = !currDelivery.creator.IsOnFire();
            }

            if (complete) {
                // Complete the delivery.
                currDelivery.creator.RemoveDelivery(currDelivery);

                currDelivery.creator = null;
                currDelivery.carrier = null;
                currDelivery         = null;

                me.carriedWare = Ware.NONE;
                me.State     = State.Idle;
                me.Animation = Constants.IdleAnimation;
            }
        }
    }

    /// <summary>
    /// Undoes LookForDelivery in mirror order. With isNeeded, the creator unorders the ware (except
    /// for maintenance) and the provider unreserves it; otherwise the roles are swapped. Links
    /// already cleared at pickup are skipped by the null checks, so wares that were taken are not
    /// unreserved.
    /// </summary>
    public override void AbandonAction(Unit me) {
        if (currDelivery != null) {
            currDelivery.creator?.RemoveDelivery(currDelivery);
            currDelivery.tilework?.RemoveDelivery(currDelivery);
            currDelivery.provider?.RemoveDelivery(currDelivery);
            currDelivery.carrier = null;

            me.destTile.reservedWork = false;

            if (currDelivery.ware != Ware.NONE) {
                if (currDelivery.isNeeded) {
                    if (!currDelivery.maintenance) {
                        currDelivery.creator?.UnorderWare(currDelivery.ware, currDelivery.wareAmount);
                    }
                    currDelivery.provider?.UnreserveWare(currDelivery.ware, currDelivery.wareAmount);
                } else {
                    currDelivery.provider?.UnorderWare(currDelivery.ware, currDelivery.wareAmount);
                    currDelivery.creator?.UnreserveWare(currDelivery.ware, currDelivery.wareAmount);
                }
            } else if (currDelivery.creator != null && currDelivery.creator.complete) {
                me.destTile.reservedWork = false;
            }

            currDelivery.provider = null;
            currDelivery.creator  = null;
            currDelivery.tilework = null;
            currDelivery          = null;
            
            // A working unit just goes idle. A living unit that is moving stops, and steps out if
            // its next or current tile is a non-walkable part of a building.
            if (me.State == State.Working) {
                me.State     = State.Idle;
                me.Animation = Constants.IdleAnimation;
            } else if (me.State != State.Dead) {
                me.AbandonMovement();

                if (me.nextTile.building != null && me.nextTile.building.IsCollisionWalkable(me.nextTile) == false) {
                    me.MoveTo(me.tile, false, Constants.WalkAnimation);
                } else if (me.tile.building != null && me.tile.building.IsCollisionWalkable(me.tile) == false) {
                    me.MoveTo(me.tile.building.outsideTile, false, Constants.WalkAnimation);
                }
            }

            me.carriedWare = Ware.NONE;
        }
    }

    public override string GetActionDescription(Unit me) {
        // The text is chosen in this order: tilework, unprepared construction, maintenance (Water
        // means dousing), then a transfer shown as source > destination.
        if (currDelivery != null) {
            if (currDelivery.tilework != null) {
                return TextTable.getValue("UNIT_STATE_BUILD") + " " + TextTable.getValue(currDelivery.tilework.Type).ToLower() + ".";
            } else if (currDelivery.creator != null) {
                if (!currDelivery.creator.AreAllTilesPrepared()) {
                    return TextTable.getValue("UNIT_STATE_BUILD") + " " + TextTable.getValue(currDelivery.creator.Type).ToLower() + ".";
                } else if (currDelivery.maintenance) {
                    if (currDelivery.ware == Ware.Water) {
                        return TextTable.getValue("UNIT_STATE_DOUSING") + ". (" + TextTable.getValue(currDelivery.creator.Type).ToLower() + ")";
                    }
                    return TextTable.getValue("UNIT_STATE_REPAIR") + " " + TextTable.getValue(currDelivery.creator.Type).ToLower() + ".";
                }
            }

            if (currDelivery.isNeeded) {
                return TextTable.getValue("UNIT_STATE_DELIVERY") + " " + currDelivery.wareAmount + " " + TextTable.getValue(currDelivery.ware.ToString()) + " (" + TextTable.getValue(currDelivery.provider?.Type) + " > " + TextTable.getValue(currDelivery.creator?.Type) + ").";
            }
            return TextTable.getValue("UNIT_STATE_DELIVERY") + " " + currDelivery.wareAmount + " " + TextTable.getValue(currDelivery.ware.ToString()) + " (" + TextTable.getValue(currDelivery.creator?.Type) + " > " + TextTable.getValue(currDelivery.provider?.Type) + ").";
        }
        return null;
    }

    public override bool CustomQuery(Unit me, Query q) {
        if (q == Query.IsPreparingBuilding) {
            // Preparation is reported while the creator still has unprepared tiles.
            return currDelivery != null && currDelivery.creator != null && !currDelivery.creator.AreAllTilesPrepared();
        }
            
        if (q == Query.IsDoingMaintenanceWork) {
            return currDelivery != null && currDelivery.maintenance;
        }

        return q == Query.IsDoingDelivery && currDelivery != null;
    }

    public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
        int[] args;
        // The layout is [delivery id or -1, timer]. A matched record is removed from the list so
        // it is rebuilt only once. A working unit whose delivery was not found is reset to idle.
        if (data.componentData.TryGetValue("Carrier", out args)) {
            if (args[0] != -1) {

                // Find the delivery in the list of deliveries.

                for (int i = 0; i < loadedDeliveries.Count; i++) {
                    if (loadedDeliveries[i].id == args[0]) {
                        currDelivery = new Delivery(me, loadedDeliveries[i], loadedTileworks);
                        loadedDeliveries.RemoveAt(i);
                        break;
                    }
                }

                if (currDelivery == null && me.State == State.Working) {
                    Debug.LogError($"{me} failed to load a delivery! ${args[0]}");
                    me.State     = State.Idle;
                    me.Animation = Constants.IdleAnimation;
                }
            }
            timer = (short)args[1];
        } else {
            Debug.LogError(me + " is missing " + this + " data");
        }
    }

    public override void Save(UnitData data) {
        // The layout must match Load: the delivery id (or -1), then the timer.
        data.componentData.Add("Carrier", new int[] {
            currDelivery != null ? currDelivery.Id : -1,
            timer
        });
    }

    /// <summary>
    /// Links that are missing are written as -1.
    /// </summary>
    void NewSave(SavedGame data) {
        if (currDelivery != null) {
            data.deliveries.Add(new DeliveryData(currDelivery.Id, currDelivery.ware, currDelivery.wareAmount, currDelivery.isNeeded,
                currDelivery.creator?.Id  ?? -1,
                currDelivery.tilework?.Id ?? -1,
                currDelivery.provider?.Id ?? -1,
                currDelivery.maintenance));
        }
    }
}
