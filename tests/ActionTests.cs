/*
 * Drives a live skirmish the way a player would, feeding text commands (pointer moves, presses,
 * clicks, method calls, waits) to a Run and then checking game state through the Hand, the local
 * faction, World.me and the text dumps that Run.Show returns. Every test begins with Skirmish,
 * which walks the menus into Meadow at game speed 3. The static helpers Hand, Me, T, Horseman and
 * Soldiers read the live scene on each use, so they only mean something after Skirmish has built
 * the world. At and OnMinimap turn tile coordinates into pointer commands. Some tests also build
 * units, buildings or trigger actions straight through World.me and Action, then let waits advance
 * the game.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Valritec.Triggers;
using Xunit;

/// What the player does in a skirmish on Meadow, as typed lines through the Hand and the game's UI: selecting,
/// building, tilework, demolishing, unit orders, spells and training.
/// On Meadow the player's town hall covers tiles 14-17 x 14-17, its road 12-13 x 16-18, its carriers stand on that
/// road, the horseman on 13,15, and three of the hall's four axemen can be sent out.
public class ActionTests
{
    /// <summary>
    /// The menu lines run first and the test's own lines are chained after them, so each test's
    /// commands start with the map already loaded and two waits gone by.
    /// </summary>
    static Run Skirmish(params string[] lines) => new Run().Do("call MenuController.TurnPage 0", "call MenuController.TurnPage 2",
        "click Meadow", "call MapHandler.Forward", "click Forward", "text GameSpeed 3", "wait 2").Do(lines);

    /// The pointer onto the middle of a tile.
    static string At(int x, int y) => string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", Geometry.TilePosX(x, y), Geometry.TilePosY(x, y));

    /// The pointer onto the minimap, where it shows that tile.
    static string OnMinimap(int x, int y)
    {
        // Only valid once a skirmish is loaded; before that there is no CameraController to find.
        var map = Object.FindObjectOfType<CameraController>();
        // Maps the tile's world position to a 0..1 fraction between the camera bounds, e.g. a tile
        // whose x lies halfway between left.x and right.x gives 0.5 across the minimap.
        return string.Format(CultureInfo.InvariantCulture, "mouse MinimapClicker {0} {1}", (Geometry.TilePosX(x, y) - map.left.x) / (map.right.x - map.left.x),
            (Geometry.TilePosY(x, y) - map.down.y) / (map.up.y - map.down.y));
    }

    /// <summary>
    /// Looked up again on every use, so it always refers to the current scene's Hand.
    /// </summary>
    static Hand Hand => Object.FindObjectOfType<Hand>();
    static Faction Me => Faction.LocalFaction;
    static Tile T(int x, int y) => World.me.GetTile(x, y);
    /// <summary>
    /// Null when the player has no cavalry unit left.
    /// </summary>
    static Unit Horseman => Me.myUnits.FirstOrDefault(u => u.Type == "HUMAN_T0_Cavalry");
    /// <summary>
    /// The units the player commands and that are on the map; carriers are AI-controlled and are
    /// left out, which is why the box selection expects exactly these four.
    /// </summary>
    static Unit[] Soldiers => Me.myUnits.Where(u => !u.IsAIControlled() && !u.IsHidden);

    /// Three axemen out of the town hall (its garrison panel), then a box from below the road up past the horseman.
    static readonly string[] SelectFourSoldiers = { At(14, 17), "press left", "click Melee0",
        "click Melee0", "click Melee0", "wait 120",
        "mouse 16.5 0", "hold Mouse0", "mouse 20.5 -3", "release Mouse0" };

    /// <summary>
    /// Regex.Escape makes the text match literally, so the parentheses in "SelectionCircle(Clone)"
    /// are not read as a group; counts non-overlapping occurrences.
    /// </summary>
    static int Count(string shown, string what) => Regex.Matches(shown, Regex.Escape(what)).Count;

    // ---- selecting ----

    [Fact]
    public void UnitsAndBuildingsAreSelectedByClickByBoxAndByControlGroup()
    {
        // The horseman stands on 13,15, so a left press there selects it alone.
        var run = Skirmish(At(13, 15), "press left");
        Assert.True(Hand.IsUnitSelected(Horseman) && Hand.SelectededUnitsCount() == 1);
        // The closing quote ends the match at the name, so only a widget named exactly that way
        // matches.
        Assert.Contains("Horseman\"", run.Show("WidgetType"));

        run.Do(At(14, 17), "press left");
        // Clicking a building clears the unit selection, leaving a count of 0.
        Assert.Equal(0, Hand.SelectededUnitsCount());
        Assert.Contains("\"Town hall 3\"", run.Show("WidgetType"));

        // The box takes the soldiers and leaves out the carriers standing among them.
        run.Do(SelectFourSoldiers);
        Assert.Equal(4, Hand.SelectededUnitsCount());
        Assert.All(Soldiers, u => Assert.True(Hand.IsUnitSelected(u)));
        // One active selection circle per selected unit in the hand's dump.
        Assert.Equal(4, Count(run.Show("HandPrefab(Clone)"), "SelectionCircle(Clone) active"));

        // Ctrl+1 keeps them, Escape lets go, 1 takes them back; 1 again at once centres the view on one of them.
        run.Do("hold LeftControl", "key Alpha1", "release LeftControl", "key Escape");
        Assert.Equal(0, Hand.SelectededUnitsCount());
        // Alpha1 restores the group saved with Ctrl+1 after Escape cleared the selection.
        run.Do("key Alpha1");
        Assert.Equal(4, Hand.SelectededUnitsCount());
        // The wait separates this press from the one that recalled the group; the second press of
        // the same key then moves the camera instead.
        run.Do("wait 1", "key Alpha1");
        Vector3 view = Camera.main.transform.position;
        // Manhattan distance under 0.05 in x and y counts as centred on that soldier.
        Assert.Contains(Soldiers, u => Mathf.Abs(u.X - view.x) + Mathf.Abs(u.Y - view.y) < 0.05f);

        // Right after a click on a unit, 1 takes group 1; 2 at once after 1 takes group 2, the horseman.
        run.Do(At(13, 15), "press left", "hold LeftControl", "key Alpha2", "release LeftControl", "key Alpha1");
        Assert.Equal(4, Hand.SelectededUnitsCount());
        run.Do("key Alpha2");
        Assert.True(Hand.IsUnitSelected(Horseman) && Hand.SelectededUnitsCount() == 1);
    }

    [Fact]
    public void ABoxOfCiviliansTakesOneAndEmptyGroundOrAnEmptyGroupTakesNone()
    {
        // Carriers are not the player's to command: a box over only them takes the first one.
        var run = Skirmish("mouse 20.5 -3.2", "hold Mouse0", "mouse 18.1 -1.1", "release Mouse0");
        // Only one carrier is taken although the box covers several.
        Assert.Equal(1, Hand.SelectededUnitsCount());
        Assert.Contains(Me.myUnits.Where(u => u.IsAIControlled()), u => Hand.IsUnitSelected(u));

        // A click on empty ground, followed by a wait, clears the selection.
        run.Do(At(10, 20), "press left", "wait 1");
        Assert.Equal(0, Hand.SelectededUnitsCount());

        // Ctrl+2 with nothing selected keeps no group, so 2 selects nothing.
        run.Do("hold LeftControl", "key Alpha2", "release LeftControl", "key Alpha2");
        Assert.Equal(0, Hand.SelectededUnitsCount());
    }

    // ---- placing a building ----

    [Fact]
    public void AHousePlacedFromTheBuildMenuIsBuiltByCarriersAndMovedInto()
    {
        var run = Skirmish("call UIController.PlaceBuilding HUMAN_T1_House");
        string preview = run.Show("PlacementPreview");
        Assert.Contains("\"House 1\"", preview);
        // Carriage returns are removed so the multi-line match holds with either line ending; the
        // preview lists a Timber cost of 2.
        Assert.Contains("sprite Timber\n    Amount active (0, 0) \"2\"", preview.Replace("\r", ""));

        // The corner clicked is its door; a road from the tile before the door to the town hall's road.
        run.Do(At(10, 14), "press left", "press right", "wait 1");
        Assert.Equal("HUMAN_T1_House", Me.myPlans.GetPlansAt(10, 14)?.Type);
        // The road is dragged from the tile before the door to the hall's road; the long wait
        // gives carriers time to lay it.
        run.Do("call UIController.PlaceTilework Road", At(9, 14), "hold Mouse0", At(11, 16), "release Mouse0", "press right", "wait 600");

        Building house = T(10, 14).building;
        // After the road wait the house is still a construction site, which the subview below must
        // show.
        Assert.False(house.complete);
        run.Do(At(10, 14), "press left");
        string site = run.Show("ConstructionSubview");
        Assert.Contains("ConstructionSubview active", site);
        Assert.Contains("sprite Timber", site);
        // Waits up to ten times 200, stopping early once the house is complete.
        for (int i = 0; i < 10 && !house.complete; i++) run.Do("wait 200");
        Assert.True(house.complete);
        // A completed building no longer has a plan at its door tile.
        Assert.Null(Me.myPlans.GetPlansAt(10, 14));

        // A carrier moves in.
        run.Do("wait 100", "key Escape", At(10, 14), "press left");
        Assert.NotNull(house.Inhabitant(0));
        Assert.Contains("Inhabitant0 active (0, 0) sprite Serf", run.Show("Inhabitants"));
    }

    [Fact]
    public void ABuildingIsNotPlacedWhereItCannotStandAndATrainerOnlyOnce()
    {
        // 15,16 lies under the town hall, so no house plan may be made there.
        var run = Skirmish("call UIController.PlaceBuilding HUMAN_T1_House", At(15, 16), "press left", "wait 1");
        Assert.Null(Me.myPlans.GetPlansAt(15, 16));
        // The town hall stays the player's only building.
        Assert.Equal(1, Me.myBuildings.Count());

        // A house button keeps placing; a barracks ends placing and greys its button out.
        run.Do(At(10, 20), "press left", "wait 1");
        Assert.Equal("HUMAN_T1_House", Me.myPlans.GetPlansAt(10, 20)?.Type);
        // Two barracks clicks are made; only the first one may take.
        run.Do("call UIController.PlaceBuilding HUMAN_Soldier_Unit_Trainer", At(9, 24), "press left", At(5, 24), "press left", "wait 1");
        Assert.Equal("HUMAN_Soldier_Unit_Trainer", Me.myPlans.GetPlansAt(9, 24)?.Type);
        Assert.Null(Me.myPlans.GetPlansAt(5, 24));
        // The barracks button shows greyed out afterwards, matched after removing carriage
        // returns.
        Assert.Matches("PlacementButton\\(Clone\\) active \\(0, 0\\) not interactable\n *Icon active \\(0, 0\\) sprite HUMAN_Soldier_Unit_Trainer",
            run.Show("Military").Replace("\r", ""));
    }

    // ---- tilework ----

    [Fact]
    public void RoadsFieldsAndDecorationsAreLaidByClickAndDrag()
    {
        // A road follows the drag and the carriers lay it; a field fills the rectangle; a flower bed takes a click.
        var run = Skirmish("call UIController.PlaceTilework Road", At(15, 20), "hold Mouse0", At(15, 23), "release Mouse0",
            "call UIController.PlaceTilework Grain_Field", At(8, 20), "hold Mouse0", At(10, 22), "release Mouse0",
            "call UIController.PlaceTilework Yellow_Flower_Bed", At(17, 20), "press left", "wait 1");
        // The road plan covers every tile of the straight drag, 20 through 23.
        for (int y = 20; y <= 23; y++) Assert.Equal("Road", Me.myPlans.GetPlansAt(15, y)?.Type);
        // The field fills the whole 3 x 3 rectangle from 8,20 to 10,22.
        for (int x = 8; x <= 10; x++)
            for (int y = 20; y <= 22; y++) Assert.Equal("Grain_Field", Me.myPlans.GetPlansAt(x, y)?.Type);
        Assert.Equal("Yellow_Flower_Bed", Me.myPlans.GetPlansAt(17, 20)?.Type);

        // After the wait the carriers have finished both kinds of tilework.
        run.Do("wait 400");
        Assert.True(T(15, 21).tilework?.Type == "Road" && T(15, 21).tilework.complete);
        Assert.True(T(9, 21).tilework?.Type == "Grain_Field" && T(9, 21).tilework.complete);

        // A finished orchard clears the doodads on its own four tiles, not a tree beside them.
        Doodad tree = World.me.CreateDoodad("Tree", T(9, 25).West());
        World.me.CreateTilework(Me, "Apple_Orchard", T(9, 25), true);
        // The orchard also covers the tile east of its corner.
        Assert.Equal("Apple_Orchard", T(9, 25).East().tilework?.Type);
        // The tree beside the orchard is the same object as before, so it was not cleared.
        Assert.Same(tree, T(9, 25).West().doodad);
    }

    [Fact]
    public void TileworkIsNotLaidOnABuildingAndAClickOnAPlanTakesItBack()
    {
        // The first press hits the town hall; the last press clicks an existing road plan, which
        // takes that plan back.
        var run = Skirmish("call UIController.PlaceTilework Road", At(15, 16), "press left", "wait 1",
            At(15, 20), "hold Mouse0", At(15, 22), "release Mouse0", At(15, 22), "press left", "wait 1");
        Assert.Null(Me.myPlans.GetPlansAt(15, 16));
        Assert.Null(T(15, 16).tilework);
        // 15,21 keeps its plan while 15,22, the one clicked again, loses it.
        Assert.Equal("Road", Me.myPlans.GetPlansAt(15, 21)?.Type);
        Assert.Null(Me.myPlans.GetPlansAt(15, 22));
    }

    // ---- demolishing ----

    [Fact]
    public void DemolishingABuildingAsksFirstAndTileworkGoesAtOnce()
    {
        var run = Skirmish();
        // A finished house is created straight through the world instead of through building it.
        World.me.CreateBuilding(Me, "HUMAN_T1_House", T(10, 14), false, true);

        // Holding the button over a finished building asks; "No" keeps it, "Yes" pulls it down for 30 coins.
        run.Do("click Demolish", At(10, 14), "hold Mouse0", "release Mouse0");
        // Holding and releasing the button over a finished building opens the confirmation instead
        // of demolishing.
        Assert.Contains("DemolishConfirm active (0, 0) \"Demolish the House 1?\"", run.Show("DemolishConfirm"));
        run.Do("click No");
        Assert.NotNull(T(10, 14).building);
        // The pointer has not moved, so the second demolish targets the same house.
        run.Do("click BuildTab", "click Demolish", "hold Mouse0", "release Mouse0", "click Yes");
        Assert.Null(T(10, 14).building);
        // A demolished building leaves a Rubble doodad on its tile.
        Assert.Equal("Rubble", T(10, 14).doodad?.Type);
        Assert.Contains("DemolishConfirm inactive", run.Show("DemolishConfirm"));
        // The skirmish starts with 500 coins, so 470 means 30 was charged.
        Assert.Equal(470, Me.Coins);

        // A road goes without asking, for 5 coins.
        run.Do("click BuildTab", "click Demolish", At(12, 18), "hold Mouse0", "release Mouse0");
        // Tilework is removed without a confirmation; 470 goes down to 465.
        Assert.Null(T(12, 18).tilework);
        Assert.Equal(465, Me.Coins);
    }

    [Fact]
    public void WithoutTheFeeAFinishedBuildingStaysAndAPlanGoesForFree()
    {
        var run = Skirmish("call UIController.PlaceBuilding HUMAN_T1_House", At(10, 20), "press left", "press right", "wait 1");
        World.me.CreateBuilding(Me, "HUMAN_T1_House", T(10, 14), false, true);
        // 20 coins is below the 30 a finished building's demolition costs.
        Me.Coins = 20;
        run.Do("click Demolish", At(10, 14), "hold Mouse0", "release Mouse0", "click Yes");
        // Confirming with too few coins leaves the building standing.
        Assert.NotNull(T(10, 14).building);
        run.Do("click BuildTab", "click Demolish", At(10, 20), "hold Mouse0", "release Mouse0");
        Assert.Null(Me.myPlans.GetPlansAt(10, 20));
        // Removing a plan costs nothing, so the 20 coins remain.
        Assert.Equal(20, Me.Coins);
    }

    // ---- unit orders ----

    [Fact]
    public void ARightClickMovesTheSelectionAndOnAnEnemyAttacksIt()
    {
        var run = Skirmish();
        // The enemy belongs to the neutral hostile faction, so a right click on it is an attack.
        Unit enemy = World.me.CreateUnit(Faction.NeutralHostile, "HUMAN_T1_Infantry", T(9, 11));
        run.Do(At(13, 15), "press left", At(9, 11), "press right", "wait 1");
        Assert.True(Horseman.TryGetTarget(out Widget target) && target == enemy);
        Assert.Equal(AttackOrderMode.FollowEnemy, Horseman.attackMode);

        // A right click on ground replaces the attack order with a move and clears the target.
        run.Do(At(16, 22), "press right", "wait 1");
        Assert.Equal(T(16, 22), Horseman.destTile);
        Assert.False(Horseman.TryGetTarget(out _));
    }

    [Fact]
    public void AHitSoldierAndTheArmedAllyBesideItTurnOnTheAttacker()
    {
        var run = Skirmish();
        // Two of the player's armed units stand next to each other so the second can join in.
        Unit hit = World.me.CreateUnit(Me, "HUMAN_T1_Infantry", T(9, 11)), ally = World.me.CreateUnit(Me, "HUMAN_T1_Infantry", T(9, 12));
        Unit enemy = World.me.CreateUnit(Faction.NeutralHostile, "HUMAN_T1_Infantry", T(30, 40));
        run.Do("wait 1");
        // Only the first unit is hurt, directly, by 1 point.
        hit.TakeDamageFrom(enemy, 1);
        Assert.True(hit.TryGetTarget(out Widget target) && target == enemy);
        // The ally, though not hit, takes the same enemy as target and follows it.
        Assert.True(ally.TryGetTarget(out target) && target == enemy);
        Assert.Equal(AttackOrderMode.FollowEnemy, ally.attackMode);
    }

    [Fact]
    public void SelectedSoldiersMoveInTheFormationChosenFacingTheWayDragged()
    {
        // The right-button drag from 8,12 to 8,14 sets where the line stands and which way it
        // faces.
        var run = Skirmish(SelectFourSoldiers).Do("click SetFormationShape_Line", At(8, 12), "hold Mouse1", At(8, 14), "release Mouse1");
        // Four soldiers in a line take x from 7 to 10, all on row 12, facing SE.
        Assert.Equal(new[] { 7, 8, 9, 10 }, Soldiers.Select(u => u.destTile.X).OrderBy(x => x));
        Assert.All(Soldiers, u => Assert.Equal(12, u.destTile.Y));
        Assert.All(Soldiers, u => Assert.Equal(Direction.SE, u.GetComponent<Soldier>().orderedDirection));
    }

    [Fact]
    public void TheUnitPanelsOrdersAttackMoveStopAndRotate()
    {
        // Attack-move picks its target tile with a left press after the panel button.
        var run = Skirmish(At(13, 15), "press left", "click AttackMove", At(8, 20), "press left", "wait 1");
        Assert.Equal(T(8, 20), Horseman.destTile);
        Assert.Equal(AttackOrderMode.AttackMove, Horseman.attackMode);

        run.Do("wait 20", "click Stop", "wait 30");
        Assert.Equal(State.Idle, Horseman.State);
        // Stop ends the move before the horseman reaches 8,20.
        Assert.NotEqual(T(8, 20), Horseman.tile);

        Direction before = Horseman.Direction;
        run.Do("click RotateClockwise");
        // Rotate clockwise steps the direction one of eight, wrapping after the last, e.g. 7
        // becomes 0.
        Assert.Equal(((int)before + 1) % 8, (int)Horseman.Direction);
    }

    [Fact]
    public void StopLeavesAFightingUnitAndRotateTurnsOnlyAnIdleOne()
    {
        var run = Skirmish(At(13, 15), "press left", At(5, 15), "press right", "wait 1");
        Direction moving = Horseman.Direction;
        // The horseman is still moving, so rotating must change nothing.
        run.Do("click RotateClockwise");
        Assert.Equal(State.Moving, Horseman.State);
        Assert.Equal(moving, Horseman.Direction);

        Unit enemy = World.me.CreateUnit(Faction.NeutralHostile, "HUMAN_T1_Infantry", T(11, 13));
        run.Do(At(11, 13), "press right", "wait 1");
        // Waits up to 20 times 10 until the horseman starts fighting the enemy.
        for (int i = 0; i < 20 && Horseman.State != State.Fighting; i++) run.Do("wait 10");
        // Stop is ignored while fighting, so state and target stay.
        run.Do("click Stop");
        Assert.Equal(State.Fighting, Horseman.State);
        Assert.True(Horseman.TryGetTarget(out Widget target) && target == enemy);
    }

    [Fact]
    public void TheMinimapSendsTheSelectionWithARightClickAndTheViewWithALeftClick()
    {
        var run = Skirmish(At(13, 15), "press left");
        // A right press on the minimap sends the selection there as an attack-move, keeping it
        // selected.
        run.Do(OnMinimap(20, 30), "press right", "wait 1");
        Assert.Equal(T(20, 30), Horseman.destTile);
        Assert.Equal(AttackOrderMode.AttackMove, Horseman.attackMode);
        Assert.True(Hand.IsUnitSelected(Horseman));

        // A left press at the same minimap spot moves the camera to that tile's centre.
        run.Do("press left", "wait 1");
        Vector3 view = Camera.main.transform.position;
        Assert.Equal((T(20, 30).PosX, T(20, 30).PosY), (view.x, view.y));
        Assert.True(Hand.IsUnitSelected(Horseman));
    }

    // ---- spells ----

    /// A caster of the player's, the research its spells need and mana for one Thunder.
    static Unit Caster(int mana)
    {
        // The caster stands on 11,14, where the tests then click to select it.
        Unit caster = World.me.CreateUnit(Me, "HUMAN_Arcane Caster", T(11, 14));
        // Magic study at level 1 is the research the spells need.
        Me.SetResearchLevel(Research.Magic_Study, 1);
        Me.Mana = mana;
        return caster;
    }

    [Fact]
    public void ACasterCastsThunderOnTheTileClicked()
    {
        var run = Skirmish();
        Unit caster = Caster(150);
        Unit enemy = World.me.CreateUnit(Faction.NeutralHostile, "HUMAN_T1_Infantry", T(9, 11));
        run.Do(At(11, 14), "press left", "click Ability0", At(9, 11), "press left", "wait 60");
        // 150 down to 50 shows that Thunder costs 100 mana.
        Assert.Equal(50, Me.Mana);
        Assert.Contains("Thunder active (" + T(9, 11).PosX.ToString("0.##", CultureInfo.InvariantCulture), run.Show("Thunder"));
        // After casting, ability 0 has a cooldown and its button is greyed out.
        Assert.True(caster.GetComponent<Spellcaster>().GetCd(0) > 0);
        Assert.Contains("Ability0 active (0, 0) not interactable", run.Show("Abilities"));
    }

    [Fact]
    public void ThunderTakesAQuarterOfABuildingsHitpointsAtMostFiftyAndSetsItAlight()
    {
        var run = Skirmish();
        Caster(150);
        Building house = World.me.CreateBuilding(Me, "HUMAN_T1_House", T(9, 10), false, true);
        Building school = World.me.CreateBuilding(Me, "HUMAN_Magic_Unit_Trainer", T(12, 10), false, true);
        // The strike is aimed at 11,10, between the house on 9,10 and the school on 12,10; the
        // asserts require both to be hit.
        run.Do(At(11, 14), "press left", "click Ability0", At(11, 10), "press left", "wait 60");
        // A quarter of 100 and at most 50 of 200, then the fire's first 5.
        Assert.Equal((70, 145), (house.Hitpoints, school.Hitpoints));
        // Both buildings catch fire, which explains the extra 5 lost by each.
        Assert.True(house.IsOnFire() && school.IsOnFire());
    }

    [Fact]
    public void CorpseExplosionTakesACorpseThatDiedOnceAndHitsWhoStandsNear()
    {
        var run = Skirmish();
        World.me.CreateUnit(Me, "HUMAN_Death Caster", T(11, 14));
        Me.SetResearchLevel(Research.Magic_Study, 1);
        Me.Mana = 150;
        // A carrier of the player's is killed to make the corpse; an enemy stands on 10,10 next to
        // it.
        Unit dead = World.me.CreateUnit(Me, "HUMAN_Carrier", T(9, 11)), near = World.me.CreateUnit(Faction.NeutralHostile, "HUMAN_T1_Infantry", T(10, 10));
        // The beds required are recorded before the death so the change can be checked.
        int beds = Me.bedsRq;
        dead.Destroy();
        run.Do("wait 60");
        Assert.Contains(dead, World.me.corpses);
        // The carrier's death lowers the required beds by one.
        Assert.Equal(beds - 1, Me.bedsRq);

        run.Do(At(11, 14), "press left", "click Ability0", At(9, 11), "press left", "wait 60");
        // 150 down to 90 shows the explosion costs 60 mana.
        Assert.Equal(90, Me.Mana);
        Assert.DoesNotContain(dead, World.me.corpses);
        // Using up the corpse does not lower the beds a second time.
        Assert.Equal(beds - 1, Me.bedsRq);
        // The nearby enemy loses one or two hitpoints.
        Assert.InRange(near.MaxHitpoints - near.Hitpoints, 1, 2);
    }

    [Fact]
    public void ATriggersDestroyEffectTakesEveryEffectOnItsArea()
    {
        Skirmish();
        var made = new List<Effect>();
        var gone = new List<Effect>();
        // Each new effect is recorded and its destroyed callback is hooked at once, so any later
        // removal is seen.
        World.me.cbEffectCreated += e => { made.Add(e); e.cbOnDestroyed += gone.Add; };
        // Builds a trigger action for the given function with all four of its first integers set
        // to 5.
        Action Area(ActFunc function)
        {
            var act = new Action();
            act.ChangeFunction(function);
            act.i[0] = act.i[1] = act.i[2] = act.i[3] = 5;
            // A created effect also needs a duration-like integer and the effect name.
            if (function == ActFunc.Create_effect) (act.i[4], act.s[0]) = (1000, "Thunder");
            return act;
        }
        // Two effects on the one tile of the area, then both destroyed.
        Assert.True(Area(ActFunc.Create_effect).Invoke() && Area(ActFunc.Create_effect).Invoke());
        Assert.True(Area(ActFunc.Destroy_effect).Invoke());
        Assert.Equal(2, made.Count);
        // Both created effects are among the destroyed ones.
        Assert.Equal(2, made.Intersect(gone).Count());
    }

    [Fact]
    public void WithoutManaNoSpellIsAimedAndARightClickPutsOneAway()
    {
        var run = Skirmish();
        Caster(50);
        run.Do(At(11, 14), "press left");
        // With 50 mana, below Thunder's 100, the ability button is greyed out.
        Assert.Contains("Ability0 active (0, 0) not interactable", run.Show("Abilities"));
        // Calling the cast method directly still casts nothing, so no Thunder appears.
        run.Do("call UIController.CastAbility 0", At(9, 11), "press left", "wait 60");
        Assert.Contains("not there", run.Show("Thunder"));

        Me.Mana = 150;
        // The right press cancels aiming, so the later left press casts nothing and the mana stays
        // 150.
        run.Do(At(11, 14), "press left", "call UIController.CastAbility 0", At(9, 11), "press right", "wait 1", "press left", "wait 60");
        Assert.Equal(150, Me.Mana);

        // Remedy does not stack: a unit that has it already is not a target, one without it is.
        World.me.CreateUnit(Me, "HUMAN_Life Caster", T(11, 12));
        Unit healed = World.me.CreateUnit(Me, "HUMAN_T1_Infantry", T(9, 11)), other = World.me.CreateUnit(Me, "HUMAN_T1_Infantry", T(10, 10));
        // The buff is put on the first soldier by hand before the caster targets it.
        healed.AddBuff("Remedy", 600, 0);
        run.Do(At(11, 12), "press left", "click Ability0", At(9, 11), "press left", "wait 60");
        // Targeting the unit that already has Remedy spends no mana.
        Assert.Equal(150, Me.Mana);
        run.Do(At(11, 12), "press left", "click Ability0", At(10, 10), "press left", "wait 60");
        // 150 down to 120 shows Remedy costs 30 mana.
        Assert.Equal(120, Me.Mana);
        Assert.True(other.HasBuff("Remedy"));
    }

    // ---- training ----

    /// A finished barracks of the player's holding the weapons for two axemen.
    static Building Barracks()
    {
        Building barracks = World.me.CreateBuilding(Me, "HUMAN_Soldier_Unit_Trainer", T(10, 14), false, true);
        // Two wooden weapons are enough for the two units trained in the next test.
        barracks.AddWare(Ware.Wooden_Weapons, 2);
        return barracks;
    }

    [Fact]
    public void ABarracksTrainsWhatIsQueuedAndSendsItToTheRallyPoint()
    {
        var run = Skirmish();
        Building barracks = Barracks();
        // Three units are queued on the selected barracks: axeman, archer, axeman.
        run.Do(At(10, 14), "press left", "call UIController.TrainUnit HUMAN_T1_Infantry", "call UIController.TrainUnit HUMAN_T1_Ranged",
            "call UIController.TrainUnit HUMAN_T1_Infantry");
        string queue = run.Show("SchoolSubview");
        Assert.Equal(3, Regex.Matches(queue, "Queued\\d active").Count);
        // Clicking the third queued entry takes it out; the right press on 8,18 sets the rally
        // point.
        run.Do("click Queued2", At(8, 18), "press right", "wait 1");
        Assert.Equal(2, barracks.GetComponent<UnitTrainer>().GetQueueCount());
        // The repeat mark: on, then off again.
        run.Do("click RepeatQueue");
        Assert.True(barracks.GetComponent<UnitTrainer>().repeat);
        run.Do("click RepeatQueue");
        Assert.False(barracks.GetComponent<UnitTrainer>().repeat);
        Assert.Contains("RepeatQueue active (0, 0) off", run.Show("RepeatQueue"));
        Assert.Equal(T(8, 18), barracks.RallyPoint);
        Assert.Contains("RallyPoint active (" + T(8, 18).PosX.ToString("0.##", CultureInfo.InvariantCulture), run.Show("RallyPoint"));

        // Waits up to 15 times 100 until the queue is empty and an axeman stands on the rally
        // tile.
        for (int i = 0; i < 15 && (barracks.GetComponent<UnitTrainer>().GetQueueCount() > 0 || Me.myUnits.Count(u => u.Type == "HUMAN_T1_Infantry" && u.tile == T(8, 18)) == 0); i++)
            run.Do("wait 100");
        Assert.Equal(0, barracks.GetComponent<UnitTrainer>().GetQueueCount());
        Assert.Contains(Me.myUnits.Where(u => u.Type == "HUMAN_T1_Infantry"), u => u.tile == T(8, 18) && u.home == barracks);
        Assert.Single(Me.myUnits.Where(u => u.Type == "HUMAN_T1_Ranged"));
        // Both trained units together cost 20 of the 500 coins.
        Assert.Equal(480, Me.Coins);
        // The two weapons are used up by the two units trained.
        Assert.Equal(0, barracks.GetWareCount(Ware.Wooden_Weapons));
    }

    [Fact]
    public void AFullQueueTakesNoMoreAndTrainingWaitsForItsWares()
    {
        var run = Skirmish();
        Building barracks = World.me.CreateBuilding(Me, "HUMAN_Soldier_Unit_Trainer", T(10, 14), false, true);
        var trainer = barracks.GetComponent<UnitTrainer>();
        run.Do(At(10, 14), "press left");
        // Fourteen requests are made; only 13 fit the queue.
        for (int i = 0; i < 14; i++) run.Do("call UIController.TrainUnit HUMAN_T1_Infantry");
        Assert.Equal(13, trainer.GetQueueCount());
        run.Do("wait 600");
        // Without weapons in the barracks, nothing leaves the queue.
        Assert.Equal(13, trainer.GetQueueCount());
        // The first unit's training stays at full progress, waiting for its wares.
        Assert.Equal(1f, trainer.GetProgress());
        // No coins are taken while training waits.
        Assert.Equal(500, Me.Coins);
    }

    [Fact]
    public void ATriggerOrdersTheBarracksPickedToTrainAUnit()
    {
        Skirmish();
        Building barracks = Barracks();
        var order = new Action();
        order.ChangeFunction(ActFunc.Issue_order_to_object);
        // The trigger finds the barracks by its id in slot 6, the order by its index in slot 8,
        // and the unit type in the second string.
        order.i[6] = barracks.Id;
        order.i[8] = Action.objectOrders.IndexOf("Train unit");
        order.s[1] = "HUMAN_T1_Infantry";
        Assert.True(order.Invoke());
        Assert.Equal(1, barracks.GetComponent<UnitTrainer>().GetQueueCount());
    }

    [Fact]
    public void ShiftTrainsAtOnceForFiveTimesTheCoins()
    {
        var run = Skirmish();
        Building barracks = Barracks();
        // Shift held while training skips the queue.
        run.Do(At(10, 14), "press left", "hold LeftShift", "call UIController.TrainUnit HUMAN_T1_Infantry", "release LeftShift");
        Assert.Equal(0, barracks.GetComponent<UnitTrainer>().GetQueueCount());
        Assert.Single(Me.myUnits.Where(u => u.Type == "HUMAN_T1_Infantry" && u.home == barracks));
        // 500 down to 450 charges 50 coins; by the test's name this is five times the normal
        // price.
        Assert.Equal(450, Me.Coins);
    }
}
