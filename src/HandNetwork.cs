/*
 * Turns the local player's input, arriving through the Hand base class's overridable hooks, into
 * Mirror networked commands. Each hook sends a Command carrying the local faction id to the
 * server. On the server the matching Cmd method first checks the sender with IsCommandValid, then
 * applies its own game-rule checks. It then forwards the action to NetworkSynchronizationSystem as
 * an Rpc stamped with NextExecutionTick. Event choices and market trades instead act on World
 * directly on the server. Start fetches syncSystem, which the server-side Cmd methods depend on.
 */
using Mirror;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class HandNetwork : Hand
{
    /// <summary>
    /// Looked up once in Start; every Cmd method that forwards an Rpc dereferences it on the
    /// server.
    /// </summary>
    NetworkSynchronizationSystem syncSystem;

    float timer = 0;

    /// <summary>
    /// Server-side ping cooldown in seconds: CmdSendPing sets it to 1 and Update counts it down
    /// toward zero.
    /// </summary>
    float delay = 0.0f;

    /// <summary>
    /// Mirror calls this only on the client that owns this hand, so local setup and interaction
    /// callbacks are registered for the controlling player alone.
    /// </summary>
    public override void OnStartAuthority()
    {
        FindControllers();
        LocalInitialization();
        RegisterInteractionCallbacks();
    }

    /// <summary>
    /// Runs on every instance, including the server's copy, which needs syncSystem to forward
    /// validated commands.
    /// </summary>
    protected override void Start()
    {
        FindControllers();
        syncSystem = FindObjectOfType<NetworkSynchronizationSystem>();
    }

    protected override void Update()
    {
        // The countdown sits before the authority and pause checks, so it also runs on the
        // server's copy and keeps running while the world is paused.
        if(delay > 0)
        {
            delay -= Time.deltaTime;
        }

        // Only the owning client runs the base input handling, and none runs while the world is
        // paused.
        if (!hasAuthority || World.me.paused)
        {
            return;
        }

        base.Update();
    }

    /// <summary>
    /// The Ware enum is cast to int for the network call and passed back as int to the Rpc.
    /// </summary>
    protected override void WareDistributionChanged(string type, Ware ware, byte value)
    {
        CmdWareDistributionChange(Faction.localFactionId, type, (int)ware, value);
    }

    [Command]
    void CmdWareDistributionChange(int playerId, string type, int ware, byte value)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // Beyond the sender check, no range or content check is applied to type, ware or value
        // here.
        syncSystem.RpcWareDistributionChange(syncSystem.NextExecutionTick, playerId, type, ware, value);
    }

    protected override void TaxesChanged(int newRate)
    {
        CmdTaxesChange(Faction.localFactionId, newRate);
    }

    [Command]
    void CmdTaxesChange(int playerId, int newRate)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        // Trait bounds come from slot 0 of the faction character's trait values; with a
        // Tax_minimum of 2, a requested rate of 1 is dropped.
        if (f.character.HasTrait(Character.Trait.Function.Tax_minimum) && newRate < f.character.GetTraitValue(Character.Trait.Function.Tax_minimum, 0))
        {
            return;
        }

        if (f.character.HasTrait(Character.Trait.Function.Tax_maximum) && newRate > f.character.GetTraitValue(Character.Trait.Function.Tax_maximum, 0))
        {
            return;
        }

        // Besides any trait bounds, the rate must lie in 0..6 inclusive; 7 or -1 is dropped
        // without a message.
        if (newRate < 0 || newRate > 6)
        {
            return;
        }

        syncSystem.RpcTaxesChange(syncSystem.NextExecutionTick, playerId, newRate);
    }

    protected override void RationsChanged(int newRate)
    {
        CmdRationsChange(Faction.localFactionId, newRate);
    }

    [Command]
    void CmdRationsChange(int playerId, int newRate)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        // Accepted rations run from -1 to 2 inclusive; anything outside is dropped without a
        // message.
        if (newRate < -1 || newRate > 2)
        {
            return;
        }

        syncSystem.RpcRationsChange(syncSystem.NextExecutionTick, playerId, newRate);
    }

    protected override void ConductResearch(Research research)
    {
        // This client-side check uses the local copy of the faction; the server repeats it against
        // its own faction state before scheduling.
        if (Faction.LocalFaction.CanConductResearch(research))
        {
            CmdConductResearch(Faction.localFactionId, (int)research);
            return;
        }
    }

    [Command]
    void CmdConductResearch(int playerId, int research) {

        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        // The authoritative re-check, since the client's check alone decides nothing on the
        // server.
        if (!f.CanConductResearch((Research)research))
        {
            return;
        }

        syncSystem.RpcConductResearch(syncSystem.NextExecutionTick, playerId, research);
    }

    protected override void EventChoiceMade(int i)
    {
        CmdOnEventChoiceMade(Faction.localFactionId, i);
    }

    [Command]
    void CmdOnEventChoiceMade(int playerId, int i)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // Applied immediately on the server rather than scheduled through an Rpc; the choice index
        // is passed on as received.
        World.me.eventManager.MakeChoice(Faction.AllFactions[playerId], i);
    }

    protected override void InteractWith(int targetId, InteractionType type)
    {
        CmdInteractWith(Faction.localFactionId, targetId, (int)type);
    }

    [Command]
    void CmdInteractWith(int playerId, int targetId, int type)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcInteractWith(syncSystem.NextExecutionTick, playerId, targetId, type);
    }

    protected override void FinishInteraction(bool accept)
    {
        CmdFinishInteraction(Faction.localFactionId, accept);
    }

    [Command]
    void CmdFinishInteraction(int playerId, bool accept)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcFinishInteraction(syncSystem.NextExecutionTick, playerId, accept);
    }
    protected override void DelayDeclaration(int id)
    {
        CmdDelayDeclaration(Faction.localFactionId, id);
    }

    [Command]
    void CmdDelayDeclaration(int playerId, int id)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // A faction needs at least 100 Knowledge to delay; at 99 the request is dropped.
        if(Faction.AllFactions[playerId].Knowledge < 100)
        {
            return;
        }

        syncSystem.RpcDelayDeclaration(syncSystem.NextExecutionTick, playerId, id);
    }

    protected override void SendPingMessage(Tile clickedTile)
    {
        CmdSendPing(Faction.localFactionId, clickedTile.X, clickedTile.Y);
    }

    [Command]
    void CmdSendPing(int playerId, int x, int y)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // At most one ping per second per hand: a second ping 0.4 seconds after the first finds
        // delay at about 0.6 and is dropped.
        if(delay > 0)
        {
            return;
        }

        delay = 1.0f;

        syncSystem.RpcSendPing(syncSystem.NextExecutionTick, playerId, x, y);
    }

    protected override void PlaceBuilding()
    {
        // Holding shift is sent as the rotated flag, and the building type travels as its
        // prototype key string.
        CmdPlaceBuilding(Faction.LocalFaction.Id, uiCtrl.placingBuilding, currTile.X, currTile.Y, holdingShift);
    }

    [Command]
    void CmdPlaceBuilding(int playerId, string type, int x, int y, bool rotated)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        Tile t = World.me.GetTile(x, y);

        BuildingPrototype bp = Prototypes.buildingPrototypes[type];

        // Placement is validated on the server against the server's tile and faction state; only a
        // valid placement is scheduled.
        if (bp.IsPlacementValid(t, f, rotated))
        {
            syncSystem.RpcPlaceBuilding(syncSystem.NextExecutionTick, playerId, type, x, y, rotated);
        }
        else
        {
            return;
        }
    }

    protected override void PlaceTilework(Tile at)
    {
        // The client checks placement before sending; CmdPlaceTilework repeats the same check on
        // the server.
        TileworkPrototype tp = Prototypes.tileworkPrototypes[uiCtrl.placingTilework];

        if (tp.IsPlacementValid(at, Faction.LocalFaction))
        {
            CmdPlaceTilework(Faction.LocalFaction.Id, uiCtrl.placingTilework, at.X, at.Y);
        }
    }

    [Command]
    void CmdPlaceTilework(int playerId, string type, int x, int y) {

        if(!IsCommandValid(playerId))
        {
            return;
        }

        Tile t = World.me.GetTile(x, y);
        TileworkPrototype tp = Prototypes.tileworkPrototypes[type];

        if (!tp.IsPlacementValid(t, Faction.AllFactions[playerId]))
        {
            return;
        }

        syncSystem.RpcPlaceTilework(syncSystem.NextExecutionTick, playerId, type, x, y);
    }

    protected override void CancelTilework(Tile at)
    {
        // Nothing is sent unless the local faction has plans on this tile.
        if (Faction.LocalFaction.myPlans.GetPlansAt(at.X, at.Y) == null)
        {
            return;
        }

        CmdCancelTilework(Faction.LocalFaction.Id, at.X, at.Y);
    }

    [Command]
    void CmdCancelTilework(int playerId, int x, int y)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        Structure s = f.myPlans.GetPlansAt(x, y);

        if (s == null)
        {
            return;
        }

        // Plans classified below Road are not cancelled here; only Road and later classifications
        // go on to the Rpc.
        if (s.classification < BuildingClass.Road)
        {
            return;
        }

        syncSystem.RpcCancelPlanAt(syncSystem.NextExecutionTick, playerId, x, y);
    }

    protected override void DestroySomethingAt(Tile t)
    {
        if (t != null)
        {
            CmdDestroySomethingAt(Faction.localFactionId, t.X, t.Y);
        }
    }

    [Command]
    void CmdDestroySomethingAt(int playerId, int x, int y)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        Tile t = World.me.GetTile(x, y);

        // Checks run in priority order, and at most one action is scheduled per call: plans first,
        // then an owned building, then demolishable tilework. If none applies, nothing happens.
        if (f.myPlans.GetPlansAt(t.X, t.Y) != null) //plans can be destroyed
        {
            syncSystem.RpcCancelPlanAt(syncSystem.NextExecutionTick, playerId, x, y);
            return;
        }

        // With no building, the null-conditional yields null, which never equals playerId, so the
        // check falls through.
        if (t.building?.Faction.Id == playerId) //buildings can be destroyed, but only your own
        {
            syncSystem.RpcDestroyBuildingAt(syncSystem.NextExecutionTick, playerId, x, y);
            return;
        }

        // A tile without tilework yields null, which ?? turns into false.
        if (t.tilework?.IsDemolishable(Faction.AllFactions[playerId]) ?? false) //demolishable tilework can be destroyed
        {
            syncSystem.RpcDestroyTileworkAt(syncSystem.NextExecutionTick, playerId, x, y);
            return;
        }
    }

    protected override void MoveOrder(Tile clickedTile, bool attackMove)
    {
        // Selected units travel as an index array, with the formation shape string and the
        // direction enum cast to int.
        CmdIssueMoveOrder(Faction.localFactionId, Misc.ConvertUnitsToIndexes(selectedUnits), clickedTile.X, clickedTile.Y, attackMove, currFormationShape, (int)currDirection);

        return;
    }

    [Command]
    void CmdIssueMoveOrder(int playerId, int[] unitIndexes, int x, int y, bool attackMove, string fShape, int dir)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // An empty or missing selection is logged and dropped rather than scheduled.
        if (unitIndexes == null || unitIndexes.Length == 0)
        {
            Debug.LogError(string.Format("Player {0} sent an empty array of unit indexes when issuing move order.", playerId));

            return;
        }

        Tile clicked = World.me.GetTile(x, y);

        // Coordinates for which GetTile returns null stop the order; otherwise the tile's own X
        // and Y are forwarded.
        if(clicked == null)
        {
            return;
        }

        syncSystem.RpcIssueMoveOrder(syncSystem.NextExecutionTick, playerId, unitIndexes, clicked.X, clicked.Y, attackMove, fShape, dir);
    }

    protected override void AttackOrder(Widget w)
    {
        CmdIssueAttackOrder(Faction.localFactionId, Misc.ConvertUnitsToIndexes(selectedUnits), w.Id);
    }

    [Command]
    void CmdIssueAttackOrder(int playerId, int[] unitIndexes, int wId)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcIssueAttackOrder(syncSystem.NextExecutionTick, playerId, unitIndexes, wId);
    }

    protected override void FacingOrder(int facing)
    {
        // The client refuses an empty selection; the server repeats the check on the received
        // array.
        if (selectedUnits.Count == 0)
        {
            Debug.LogError("Trying to issue facing order without anything selected.");

            return;
        }

        CmdFacingOrder(Faction.localFactionId, Misc.ConvertUnitsToIndexes(selectedUnits), facing);
    }

    [Command]
    void CmdFacingOrder(int playerId, int[] unitIndexes, int facing)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        if (unitIndexes == null || unitIndexes.Length == 0)
        {
            Debug.LogError("Client sent an empty array of unit indexes when issuing move order.");

            return;
        }

        syncSystem.RpcFacingOrder(syncSystem.NextExecutionTick, playerId, unitIndexes, facing);
    }

    protected override void StopOrder()
    {
        // Same empty-selection guard as facing orders, repeated on the server in CmdStopOrder.
        if (selectedUnits.Count == 0)
        {
            Debug.LogError("Trying to issue stop order without anything selected.");

            return;
        }

        CmdStopOrder(Faction.localFactionId, Misc.ConvertUnitsToIndexes(selectedUnits));
    }

    [Command]
    void CmdStopOrder(int playerId, int[] unitIndexes)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        if (unitIndexes == null || unitIndexes.Length == 0)
        {
            Debug.LogError("Client sent an empty array of unit indexes when issuing stop order.");

            return;
        }

        syncSystem.RpcStopOrder(syncSystem.NextExecutionTick, playerId, unitIndexes);
    }

    protected override void DoSpellOrder(int selectedSpell)
    {
        // Targeting is chosen from the spell's data, and -1 marks unused target fields. With
        // castRange 0, no target is sent. With areaOfEffect 0, the unit under the mouse is sent if
        // one is found. A nonzero area sends the current tile. For castRange 5, areaOfEffect 0 and
        // no unit under the mouse, no command is sent.
        if (viewedUnit.TryGetComponent<Spellcaster>(out Spellcaster sc) && sc.TryGetSpell(selectedSpell, out Spell sp))
        {
            if (sp.castRange <= 0) //no target necessary
            {
                CmdCastAbility(Faction.localFactionId, viewedUnit.Id, selectedSpell, -1, -1, -1);
            }
            else if (sp.areaOfEffect == 0 && TryGetUnitUnderMouse(Faction.LocalFaction, currPos, currTile, false, out Unit u)) //single-target
            {
                CmdCastAbility(Faction.localFactionId, viewedUnit.Id, selectedSpell, -1, -1, u.Id);
            }
            else if(sp.areaOfEffect != 0) //area-of-effect
            {
                CmdCastAbility(Faction.localFactionId, viewedUnit.Id, selectedSpell, currTile.X, currTile.Y, -1);
            }
        }
    }

    [Command]
    void CmdCastAbility(int playerId, int casterIndex, int spellIndex, int x, int y, int targetIndex)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcCastAbility(syncSystem.NextExecutionTick, playerId, casterIndex, spellIndex, x, y, targetIndex);
    }

    protected override void OnTrainUnit(string ut)
    {
        // Sends the selected building's id and the shift state along with the unit type string.
        CmdTrainUnitAt(Faction.localFactionId, ut, selectedBuilding.Id, holdingShift);
    }

    [Command]
    void CmdTrainUnitAt(int playerId, string ut, int buildingIndex, bool heldShift)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // Only a building known to idManager that has a UnitTrainer with a non-full queue produces
        // a train Rpc; anything else is dropped without a message.
        if (World.me.idManager.TryGet(buildingIndex, out Building b) && b.TryGetComponent<UnitTrainer>(out UnitTrainer trainer))
        {
            if (!trainer.IsQueueFull())
            {
                syncSystem.RpcTrainUnit(syncSystem.NextExecutionTick, playerId, ut, buildingIndex, heldShift);
            }
        }
    }

    protected override void OnTrainUnitCancel(int queuePosition)
    {
        if (selectedBuilding == null)
        {
            Debug.LogError("Trying to cancel unit training without anything selected.");
            return;
        }

        CmdTrainUnitCancel(Faction.localFactionId, selectedBuilding.Id, queuePosition);
    }

    [Command]
    void CmdTrainUnitCancel(int playerId, int buildingIndex, int queuePosition)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        if (World.me.idManager.TryGet(buildingIndex, out Building b) && b.TryGetComponent<UnitTrainer>(out UnitTrainer ut))
        {
            // A null result means no unit sits at that queue position, so nothing is scheduled.
            string u = ut.GetUnitFromQueue(queuePosition);

            if (u == null)
            {
                Debug.LogWarning("Invalid queue position");
                return;
            }

            syncSystem.RpcTrainUnitCancel(syncSystem.NextExecutionTick, playerId, buildingIndex, queuePosition);
        }
    }

    protected override void OnCaravanReleased()
    {
        if (selectedBuilding == null)
        {
            Debug.LogError("Tried to release a caravan without a building selected!");
            return;
        }

        // The client requires an inhabitant in slot 0 before sending; the server checks this
        // again.
        if (selectedBuilding.Inhabitant(0) == null)
        {
            Debug.LogError("Tried to release a caravan from an empty storehosue");
            return;
        }

        CmdCaravanReleased(Faction.localFactionId, selectedBuilding.Id);
    }

    [Command]
    void CmdCaravanReleased(int playerId, int buildingIndex)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        if (World.me.idManager.TryGet(buildingIndex, out Building b))
        {
            // Only buildings whose classification is at or below Storehouse may release a caravan.
            if (b.classification > BuildingClass.Storehouse)
            {
                return;
            }

            if (b.Inhabitant(0) == null)
            {
                return;
            }

            syncSystem.RpcReleaseCaravan(syncSystem.NextExecutionTick, playerId, buildingIndex);
        }
    }

    protected override void OnChangeCaravanWares(int val, Ware ware)
    {
        CmdChangeCaravanWares(Faction.localFactionId, selectedBuilding.Id, val, (int)ware);
    }

    [Command]
    void CmdChangeCaravanWares(int playerId, int buildingIndex, int val, int ware)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        // Uses the same building-class and inhabitant checks as caravan release before scheduling
        // the ware transfer.
        if (World.me.idManager.TryGet(buildingIndex, out Building b))
        {
            if (b.classification > BuildingClass.Storehouse)
            {
                return;
            }

            if (b.Inhabitant(0) == null)
            {
                return;
            }

            syncSystem.RpcTransferCaravanWare(syncSystem.NextExecutionTick, playerId, buildingIndex, val, ware);
        }
    }

    protected override void ToggleCommandButtons(byte whichButton)
    {
        if (selectedBuilding == null)
        {
            Debug.LogError("Tried to toggle a command button without a building selected!");

            return;
        }
        // Besides the sender check, the server forwards the button byte and building id without
        // further checks.
        CmdToggleCommandButtons(Faction.localFactionId, selectedBuilding.Id, whichButton);
    }

    [Command]
    void CmdToggleCommandButtons(int playerId, int buildingIndex, byte whichButton)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcToggleCommandButton(syncSystem.NextExecutionTick, playerId, buildingIndex, whichButton);
    }

    protected override void ToggleWare(int pointerId, Ware ware)
    {
        if (selectedBuilding == null)
        {
            Debug.LogError("Tried to click a ware button without a building selected!");

            return;
        }

        CmdWareButtonClicked(Faction.localFactionId, selectedBuilding.Id, (int)ware);
    }

    [Command]
    void CmdWareButtonClicked(int playerId, int buildingIndex, int wareIndex)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        if (World.me.idManager.TryGet(buildingIndex, out Building b))
        {
            // Buildings with two or fewer ware types ignore the toggle. With three types, the ware
            // must also be one of the building's inputs.
            if (b.GetWareTypesCount() <= 2)
            {
                return;
            }

            if (!b.IsWareAnInput((Ware)wareIndex))
            {
                return;
            }

            syncSystem.RpcToggleWare(syncSystem.NextExecutionTick, playerId, buildingIndex, wareIndex);
        }
    }

    protected override void SetRallyPoint(Tile tile)
    {
        CmdSetRallyPoint(Faction.localFactionId, selectedBuilding.Id, tile.X, tile.Y);
    }

    [Command]
    void CmdSetRallyPoint(int playerId, int buildingId, int x, int y)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcSetRallyPoint(syncSystem.NextExecutionTick, playerId, buildingId, x, y);
    }

    protected override void OnTradeWareClicked(Ware w, int count, bool sell)
    {
        CmdTradeWareClicked(Faction.localFactionId, (int)w, count, sell);
    }

    [Command]
    void CmdTradeWareClicked(int playerId, int w, int count, bool sell)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        Faction f = Faction.AllFactions[playerId];

        // The trade runs at once on the server's market manager instead of being scheduled through
        // an Rpc.
        World.me.marketManager.TradeWare(f, (Ware)w, count, sell);
    }

    protected override void SetWorkerSlots(int i)
    {
        // Sends only when a building is selected; otherwise the call does nothing.
        if (selectedBuilding != null)
        {
            CmdSetWorkerSlots(Faction.localFactionId, selectedBuilding.Id, i);
        }
    }

    [Command]
    void CmdSetWorkerSlots(int playerId, int buildingId, int val)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcSetWorkerSlots(syncSystem.NextExecutionTick, playerId, buildingId, val);
    }

    protected override void ReleaseSoldier(int val, bool isRanged)
    {
        // Only the building id and the ranged flag are sent on.
        if (selectedBuilding != null)
        {
            CmdReleaseSoldier(Faction.localFactionId, selectedBuilding.Id, isRanged);
        }
    }

    [Command]
    void CmdReleaseSoldier(int playerId, int buildingId, bool isRanged)
    {
        if (!IsCommandValid(playerId))
        {
            return;
        }

        syncSystem.RpcReleaseSoldier(syncSystem.NextExecutionTick, playerId, buildingId, isRanged);
    }

    /// <summary>
    /// The server-only gate every Cmd method passes first. It scans the room's players for the one
    /// on this hand's connection. It rejects the call if that player's FactionId differs from
    /// playerId, if no player matches, or if the faction is defeated. A connection owning faction 1
    /// that claims faction 2 logs an error and gets false.
    /// </summary>
    [Server]
    bool IsCommandValid(int playerId)
    {
        //check that this player hand is controlling the correct player

        bool senderFound = false;

        for (int i = 0; i < NetworkManagerLOA.Room.Players.Count; i++)
        {
            NetworkPlayerLOA player = NetworkManagerLOA.Room.Players[i];

            if (player.connectionToClient == connectionToClient)
            {
                if (player.FactionId != playerId) //a client must not issue commands as another player
                {
                    Debug.LogError(string.Format("Player {0} is trying to issue commands as player {1}", player.FactionId, playerId));

                    return false;
                }

                senderFound = true;
            }
        }

        if (!senderFound)
        {
            return false;
        }

        // Reached only once the sender matched, so playerId is that player's own FactionId.
        if(Faction.AllFactions[playerId].IsDefeated())
        {
            return false;
        }

        return true;
    }
}
