/*
 * AIFaction turns decisions from its AI components into game commands for one faction. Initialize
 * attaches AIMayor and AIGeneral only in single-player or on the machine whose locally owned
 * player is the server, so only one machine runs the AI. Each command method then branches on
 * World.isMultiplayer. In multiplayer it sends an Rpc through syncSystem, scheduled for
 * syncSystem.NextExecutionTick. Otherwise it applies the change directly, or builds an Order
 * stamped with World.me.gameTick and calls TryProcess. AddSyncSystem is the only place that sets
 * syncSystem, so it has to be called before any multiplayer command.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mirror;

public class AIFaction : Faction
{
    public AIMayor mayor;
    public AIGeneral general;
    /// <summary>
    /// Set by AddSyncSystem and used by every multiplayer branch below; until it is assigned, those
    /// branches have nothing to send through.
    /// </summary>
    NetworkSynchronizationSystem syncSystem;



    public override void Initialize(int id, FactionType type)
    {
        base.Initialize(id, type);

        // In edit mode the faction gets no mayor or general, so no AI runs.
        if (World.isEditMode)
            return;

        // Single-player proceeds at once. In multiplayer the loop stops at the first player with
        // hasAuthority and proceeds only if that player is the server. If no player has authority,
        // proceed stays false and no AI components are added.
        bool proceed = !World.isMultiplayer;
        if (!proceed)
        {
            for (int i = 0; i < NetworkManagerLOA.Room.Players.Count; i++)
            {
                if (NetworkManagerLOA.Room.Players[i].hasAuthority)
                {
                    proceed = NetworkManagerLOA.Room.Players[i].isServer;
                    break;
                }
            }
        }
        if (proceed)
        {
            mayor = gameObject.AddComponent<AIMayor>();
            general = gameObject.AddComponent<AIGeneral>();
        }
    }

    void BeginThoughts()
    {
        // Each call adds another subscription, so calling this twice would run MakeChoice and
        // RecieveRelationMessage twice for each callback.
        cbEventEnqueued += MakeChoice;
        cbRecieveRelationMessage += RecieveRelationMessage;
    }

    /// <summary>
    /// Only events raised for this faction are answered. Every choice that EnableChoice allows is
    /// added with weight 100 if positive and 10 otherwise, so one positive and one negative choice
    /// are weighted 100 to 10. The index of the picked choice is passed to EventManager.MakeChoice.
    /// </summary>
    void MakeChoice(Faction faction, Event newEvent)
    {
        if (faction == this)
        {
            List<ProbabilityItem<int>> weights = new List<ProbabilityItem<int>>();
            for (int i = 0; i < newEvent.choices.Count; i++)
            {
                if (newEvent.choices[i].EnableChoice(faction))
                {
                    float chance = newEvent.choices[i].isPositive ? 100f : 10f;
                    WeightedProbability.AddNewProbability(weights, i, chance);
                }
            }

            World.me.eventManager.MakeChoice(this, WeightedProbability.GetRandomItem(weights));
        }
    }

    /// <summary>
    /// Every incoming message, whatever its sender or interaction type, is answered by finishing
    /// the interaction for this faction with the flag true.
    /// </summary>
    void RecieveRelationMessage(Faction from, InteractionType type)
    {
        if (World.isMultiplayer)
            syncSystem.RpcFinishInteraction(syncSystem.NextExecutionTick, Id, true);
        else
            new Order_FinishInteraction(World.me.gameTick, Id, true).TryProcess();
    }

    void AddSyncSystem(NetworkSynchronizationSystem syncSystem)
    {
        this.syncSystem = syncSystem;
    }

    public void MoveUnits(List<Unit> units, Tile t, Direction dir)
    {
        // An empty formation is logged and dropped before units[0] is read.
        if (units.Count == 0)
        {
            Debug.LogError(this + " tried to move 0 unit sized formation");
            return;
        }

        // The formation shape comes from the first unit only: a Mounted first unit gives "Square",
        // anything else gives "Rectangle", even when the list is mixed.
        string formationType = units[0].HasClassification(UnitClass.Mounted) ? "Square" : "Rectangle";

        if (World.isMultiplayer)
            syncSystem.RpcIssueMoveOrder(syncSystem.NextExecutionTick, Id, Misc.ConvertUnitsToIndexes(units), t.X, t.Y, true, formationType, (int)dir);
        else
            new Order_Move(World.me.gameTick, Id, units, t, true, formationType, dir).TryProcess();
    }

    public void MoveUnit(Unit unit, Tile t, bool attackMove)
    {
        if (World.isMultiplayer)
            syncSystem.RpcIssueMoveSingleUnitOrder(syncSystem.NextExecutionTick, Id, unit.Id, t.X, t.Y, attackMove);
        else
            new Order_MoveSingleUnit(World.me.gameTick, Id, unit, t, attackMove).TryProcess();
    }

    /// <summary>
    /// The multiplayer branch sends unit indexes and the target's Id, while the local Order takes
    /// the objects themselves.
    /// </summary>
    public void Attack(List<Unit> units, Widget w)
    {
        if (World.isMultiplayer)
            syncSystem.RpcIssueAttackOrder(syncSystem.NextExecutionTick, Id, Misc.ConvertUnitsToIndexes(units), w.Id);
        else
            new Order_Attack(World.me.gameTick, Id, units, w).TryProcess();
    }



    /// <summary>
    /// A single unit is wrapped in a one-element array or list, because both stop paths take
    /// collections.
    /// </summary>
    public void Stop(Unit u)
    {
        if (World.isMultiplayer)
            syncSystem.RpcStopOrder(syncSystem.NextExecutionTick, Id, new int[] { u.Id });
        else
            new Order_Stop(World.me.gameTick, Id, new List<Unit>() { u }).TryProcess();
    }

    /// <summary>
    /// Places a building plan. In multiplayer a mode of 0 uses the plain placement Rpc, and any
    /// other mode uses the moded variant. The method then returns null, because the building only
    /// exists once the Rpc runs at a later tick, so callers must handle null.
    /// </summary>
    public Building CreatePlan(string type, Tile t, bool rotated, byte mode)
    {
        if (World.isMultiplayer)
        {
            if (mode == 0)
                syncSystem.RpcPlaceBuilding(syncSystem.NextExecutionTick, Id, type, t.X, t.Y, rotated);
            else
                syncSystem.RpcPlaceBuildingModed(syncSystem.NextExecutionTick, Id, type, t.X, t.Y, rotated, mode);
            return null;
        }
        else
        {
            // CreateBuilding can return null when placement fails. The mode is set only after
            // creation succeeds.
            Building b = World.me.CreateBuilding(this, type, t, rotated, false);
            if (b != null)
            {
                b.mode = mode;
            }
            return b;
        }
    }

    public void DestroyBuilding(Building b)
    {
        if (World.isMultiplayer)
            syncSystem.RpcDestroyBuildingAt(syncSystem.NextExecutionTick, Id, b.tile.X, b.tile.Y);
        else
            b.Destroy();
    }

    public void CancelPlans(Tile t)
    {
        if (World.isMultiplayer)
            syncSystem.RpcCancelPlanAt(syncSystem.NextExecutionTick, Id, t.X, t.Y);
        else
            myPlans.GetPlansAt(t.X, t.Y)?.Destroy();
    }

    /// <summary>
    /// This overload places tilework instead of a building. A null tile is ignored before either
    /// path is taken.
    /// </summary>
    public void CreatePlan(string type, Tile t)
    {
        if (t == null) return;
        if (World.isMultiplayer)
            syncSystem.RpcPlaceTilework(syncSystem.NextExecutionTick, Id, type, t.X, t.Y);
        else
            World.me.CreateTilework(this, type, t);
    }

    /// <summary>
    /// Coins at or above 5000 let a unit be trained at once. Otherwise it is queued. In multiplayer
    /// only the result of that coin check travels with the Rpc.
    /// </summary>
    public void TrainUnit(string type, Building b)
    {
        if (World.isMultiplayer)
            syncSystem.RpcTrainUnit(syncSystem.NextExecutionTick, Id, type, b.Id, Coins >= 5000);
        else
        {
            // Buildings without a UnitTrainer component are ignored in single-player.
            if (b.TryGetComponent(out UnitTrainer trainer))
            {
                // Immediate training also needs CanTrain to agree. With 6000 coins but CanTrain
                // false, the unit is queued instead.
                if (Coins >= 5000 && trainer.CanTrain(type, true))
                    trainer.TrainUnit(type, true);
                else
                    trainer.EnqueUnit(type);
            }
        }
    }

    public void ToggleWare(Building b, Ware w)
    {
        if (World.isMultiplayer)
            syncSystem.RpcToggleWare(syncSystem.NextExecutionTick, Id, b.Id, (int)w);
        else
            b.ToggleWare(w);
    }

    public void ChangeCaravanWares(Building b, Ware w, int val)
    {
        if (World.isMultiplayer)
            syncSystem.RpcTransferCaravanWare(syncSystem.NextExecutionTick, Id, b.Id, (int)w, val);
        else
            new Order_TransferCaravanWare(World.me.gameTick, Id, b, w, val).TryProcess();
    }

    public void DispatchCaravan(Building b)
    {
        if (World.isMultiplayer)
            syncSystem.RpcReleaseCaravan(syncSystem.NextExecutionTick, Id, b.Id);
        else
            new Order_ReleaseCaravan(World.me.gameTick, Id, b).TryProcess();
    }
    public void ChangeTaxes(int newRate)
    {
        // Rejects rates outside 0..6 and rates that break the character's Tax_minimum or
        // Tax_maximum trait. For example, a minimum trait of 2 turns away a request for 1. The
        // guard runs before either path, so rejected rates are never sent.
        if ((character.HasTrait(Character.Trait.Function.Tax_minimum) && newRate < character.GetTraitValue(Character.Trait.Function.Tax_minimum))
            || (character.HasTrait(Character.Trait.Function.Tax_maximum) && newRate > character.GetTraitValue(Character.Trait.Function.Tax_maximum)) || newRate < 0 || newRate > 6) return;

        if (World.isMultiplayer)
            syncSystem.RpcTaxesChange(syncSystem.NextExecutionTick, Id, newRate);
        else
            taxRate = newRate;
    }

    public void ChangeRations(int newRate)
    {
        // Unlike ChangeTaxes, no range or trait check is applied to the new ration rate.
        if (World.isMultiplayer)
            syncSystem.RpcRationsChange(syncSystem.NextExecutionTick, Id, newRate);
        else
            rations = newRate;
    }
}
