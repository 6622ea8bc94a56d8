/*
 * Turns the local player's mouse and keyboard input into selections, previews and game orders.
 * Each frame, Update samples the pointer, tile, Shift state and button edges into fields. It then
 * handles pings and right-click orders, hands the frame to a handler chosen by the current
 * HandMode, and finally updates control groups and the cursor. Shared selection state (parallel
 * unit and circle lists, the viewed unit, building and doodad) is changed only through SelectUnit,
 * SelectBuilding and ClearSelection, which raise the select and unselect events. Most gameplay
 * effects are sent as Order_ objects stamped with the world's game tick and the local faction id.
 * UI and minimap buttons reach the matching handlers through callbacks subscribed in Start.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using Mirror;
using UnityEngine.Tilemaps;

/// <summary>
/// Most order-sending methods are protected virtual, so a subclass can change how an order is
/// delivered without touching the input handling.
/// </summary>
public class Hand : NetworkBehaviour {
	/// <summary>
	/// Used only as the initial capacity of selectedUnits.
	/// </summary>
	const byte maxSelectedUnits = 10;

	/// <summary>
	/// Indexed by (int)Direction in UpdateDirection, and index 8 is shown when the facing is kept,
	/// so the array needs at least nine entries.
	/// </summary>
	[SerializeField] private Sprite[] directionSprites;

	/// <summary>
	/// UpdateCursor picks one of these textures each frame, from the mode, the pending order and
	/// what is under the pointer.
	/// </summary>
	[Header("Cursor Graphics")]
	[SerializeField] Texture2D cursor;
	[SerializeField] Texture2D cursorInspect;
	[SerializeField] Texture2D cursorSelect;
	[SerializeField] Texture2D cursorAttack;
	[SerializeField] Texture2D cursorSpellInvalid;
	[SerializeField] Texture2D cursorSpellValid;
	[SerializeField] Texture2D cursorGoInside;

	/// <summary>
	/// Sends the whole selection together with the unit whose details are shown.
	/// </summary>
	public event Action<List<Unit>, Unit> cbUnitSelected;
	public event Action<Building> cbBuildingSelected;
	public event Action<Doodad> cbDoodadSelected;
	public event Action<Unit> cbUnitUnselected;
	public event Action<Building> cbBuildingUnselected;
	public event Action<Doodad> cbDoodadUnselected;

	protected UIController uiCtrl;
	protected HandMode mode;
	
	[HideInInspector] protected bool isMouseOverUI;

	/// <summary>
	/// An empty string means no pending order. HandleOrder sets "AttackMove" or "MergeFormation",
	/// InitSpellOrder sets "Casting", and CancelOrder clears it.
	/// </summary>
	protected string currOrder="";

	/// <summary>
	/// Last position of the mouse
	/// </summary>
	private Vector3 _currPos, lastPos;
	/// <summary>
	/// The setter logs every value it receives. Update writes the backing field directly, so
	/// per-frame sampling does not go through this log.
	/// </summary>
	[HideInInspector] public Vector3 currPos {
		get {
			return _currPos;
		}
		set {
			_currPos=value;
            Debug.Log(value);
		}
	}
	

	/// <summary>
	/// currTile can be null when the pointer is off the map, which is why handlers check it before
	/// use. lastTile holds the previous frame's tile so previews redraw only when the tile changes.
	/// </summary>
	protected Tile currTile, lastTile;

	/// <summary>
	/// Comparing holdingShift with lastShift lets the building preview redraw when Shift is pressed
	/// or released while the pointer stays on one tile.
	/// </summary>
	protected bool holdingShift, lastShift;

	/// <summary>
	/// Sampled once per frame in Update, so every handler in that frame sees the same button edges.
	/// </summary>
	protected bool leftMouseClick, leftMouseHold, leftMouseRelease;
	protected bool rightMouseClick, rightMouseHold, rightMouseRelease;

	private RectTransform selectionTransform;

	/// <summary>
	/// Holds a world position when a direction is being chosen, but a screen position while a
	/// selection box is drawn. UpdateSelection converts it with ScreenToWorldPoint for that reason.
	/// </summary>
	private Vector3 originalPos;
	/// <summary>
	/// Anchor tile of a direction drag or a tilework drag. Null means no drag is in progress.
	/// </summary>
	private Tile originalTile;

	private Vector3 currScreenPos;

	/// <summary>
	/// Kept parallel to selectionCircles: index i of one belongs to index i of the other.
	/// SelectUnit adds to both, OnSelectedUnitDeath removes the same index from both, and
	/// ClearSelectedUnits empties both.
	/// </summary>
	protected List<Unit> selectedUnits = new List<Unit> (maxSelectedUnits);
	protected List<GameObject> selectionCircles = new List<GameObject> ();
	/// <summary>
	/// The unit whose details, spells, home and facing drive the UI and spell orders. It is
	/// normally one of selectedUnits.
	/// </summary>
	protected Unit viewedUnit;
	/// <summary>
	/// Nine groups bound to the number keys 1 to 9 in UpdateControlGroups.
	/// </summary>
	private List<Unit>[] controlGroups;

    protected Building selectedBuilding;
	protected Doodad selectedDoodad;

	private GameObject selectionBox;
	protected GameObject rallyPoint;

	private SpriteRenderer directionIndicator;

	/// <summary>
	/// -1 means no spell is being aimed. Update resets it whenever the mode is not LMB_ORDER.
	/// </summary>
	int selectedSpellIndex=-1;

	protected string currFormationShape = "Square";

	Color spellColor = new Color (0.65f, 0.144f, 1.0f, 0.5f);

	/// <summary>
	/// Tiles that one tilework drag would cover, rebuilt by GenerateTwSpots as the pointer moves.
	/// </summary>
	private Tile[] tileworkSpots;
	/// <summary>
	/// Set only when a complete own building is hovered in demolish mode. ConfirmDemolish later
	/// destroys what stands on it.
	/// </summary>
	private Tile demolishingTile;
	/// <summary>
	/// Last control-group key pressed, for detecting a second press of the same key within the
	/// double-click window.
	/// </summary>
	private KeyCode lastKeyCode;

	public int SelectededUnitsCount(){
		return selectedUnits.Count;
	}

	public bool IsUnitSelected(Unit u){
		return selectedUnits.Contains(u);
	}

	/// <summary>
	/// doubleClick counts down from 0.3 seconds. The same timer serves unit double-clicks and
	/// double presses of control-group keys.
	/// </summary>
	const float doubleClickTimer = .3f;
	float doubleClick = 0;
	protected Direction currDirection;

	/// <summary>
	/// FindControllers must run first, because both later steps use uiCtrl.
	/// </summary>
	virtual protected void Start() 
	{
        FindControllers();
        LocalInitialization();
        RegisterInteractionCallbacks();
    }

    /// <summary>
    /// Without this, the UI and minimap events would keep calling into a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        UnregisterInteractionCallbacks();
    }

    /// <summary>
    /// Takes the rally-point marker from the UI controller and gives it the local faction's
    /// team-colour material.
    /// </summary>
    protected void FindControllers()
    {
        uiCtrl = FindObjectOfType<UIController>();
        rallyPoint = uiCtrl.rallyPoint;
        rallyPoint.GetComponent<SpriteRenderer>().material = GameObjectController._teamColors[Faction.LocalFaction.color];
    }

	/// <summary>
	/// Hides the selection box until a drag starts and creates an empty list for each of the nine
	/// control groups.
	/// </summary>
	protected void LocalInitialization(){
		selectionBox = uiCtrl.selectionBox;
		selectionTransform = selectionBox.GetComponent<RectTransform>();
		selectionBox.SetActive(false);

		controlGroups = new List<Unit>[9];
		for (int i=0; i<controlGroups.Length; i++){
			controlGroups[i] = new List<Unit>();
		}
	}

	/// <summary>
	/// The direction indicator is a child sprite on the UI sorting layer. ChooseDirection shows it
	/// and CancelOrder hides it.
	/// </summary>
	virtual protected void RegisterInteractionCallbacks(){	
		// Create a GameObject for pointing the direction of shooting
		GameObject pointer = new GameObject("directionIndicator");
		pointer.transform.SetParent(transform);
		directionIndicator = pointer.AddComponent<SpriteRenderer>();
		directionIndicator.sortingLayerName = "UI";

		// Register with the UIController
		uiCtrl.RegisterHand(this);

		//Minimap
		Minimap m = FindObjectOfType<Minimap>();
		// The minimap is optional: its handlers are subscribed only when one exists in the scene.
		if (m) {
			m.cbOnRightClickMinimap += RightClickedMinimap;
			m.cbOnLeftClickMinimap += LeftClickedMinimap;
		}

		//Buttons
		uiCtrl.cbDistributionChanged += WareDistributionChanged;
		uiCtrl.cbTaxesChanged += TaxesChanged;
		uiCtrl.cbRationsChanged += RationsChanged;
		uiCtrl.cbConductResearch += ConductResearch;
		uiCtrl.cbEventChoiceMade += EventChoiceMade;
		uiCtrl.cbInteractWith += InteractWith;
		uiCtrl.cbFinishInteraction += FinishInteraction;
		uiCtrl.cbDelayDeclaration += DelayDeclaration;

		//General 
		uiCtrl.cbOnHandModeChanged += ChangeHandMode;
		uiCtrl.cbConfirmDemolish += ConfirmDemolish;

		//Buildings
		uiCtrl.cbOnUnitCastAbility += InitSpellOrder;
		uiCtrl.cbGoToHome += GoToHome;
		uiCtrl.cbOnUnitOrder += HandleOrder;
		uiCtrl.cbOnSchoolTrainUnit += OnTrainUnit;
		uiCtrl.cbOnSchoolTrainUnitCancel += OnTrainUnitCancel;
		uiCtrl.cbOnCaravanReleased += OnCaravanReleased;
		uiCtrl.cbOnChangeCaravanWares += OnChangeCaravanWares;
		uiCtrl.cbOnToggleBldngCommand += ToggleCommandButtons;
		uiCtrl.cbOnWareButtonClicked += OnWareButtonClicked;
		uiCtrl.cbGoToCivilian += GoToCivilian;
		uiCtrl.cbTradeButtonClicked += OnTradeWareClicked;
		uiCtrl.cbSetInhabitantSlots += SetWorkerSlots;
		uiCtrl.cbReleaseSoldier += ReleaseSoldier;
	}

	/// <summary>
	/// Removes the minimap handlers and every uiCtrl handler added with += in
	/// RegisterInteractionCallbacks.
	/// </summary>
	virtual protected void UnregisterInteractionCallbacks(){
		Minimap m = FindObjectOfType<Minimap>();
		if (m) {
			m.cbOnRightClickMinimap -= RightClickedMinimap;
			m.cbOnLeftClickMinimap -= LeftClickedMinimap;
		}

		//Buttons
		uiCtrl.cbDistributionChanged -= WareDistributionChanged;
		uiCtrl.cbTaxesChanged -= TaxesChanged;
		uiCtrl.cbRationsChanged -= RationsChanged;
		uiCtrl.cbConductResearch -= ConductResearch;
		uiCtrl.cbEventChoiceMade -= EventChoiceMade;
		uiCtrl.cbInteractWith -= InteractWith;
		uiCtrl.cbFinishInteraction -= FinishInteraction;
		uiCtrl.cbDelayDeclaration -= DelayDeclaration;
	
		//General 
		uiCtrl.cbOnHandModeChanged -= ChangeHandMode;
		uiCtrl.cbConfirmDemolish -= ConfirmDemolish;
		uiCtrl.cbOnUnitOrder -= HandleOrder;
		uiCtrl.cbOnUnitCastAbility -= InitSpellOrder;
		uiCtrl.cbGoToHome -= GoToHome;
		uiCtrl.cbOnSchoolTrainUnit -= OnTrainUnit;
		uiCtrl.cbOnSchoolTrainUnitCancel -= OnTrainUnitCancel;
		uiCtrl.cbOnCaravanReleased -= OnCaravanReleased;
		uiCtrl.cbOnChangeCaravanWares -= OnChangeCaravanWares;
		uiCtrl.cbOnToggleBldngCommand -= ToggleCommandButtons;
		uiCtrl.cbOnWareButtonClicked -= OnWareButtonClicked;
		uiCtrl.cbGoToCivilian -= GoToCivilian;
		uiCtrl.cbTradeButtonClicked -= OnTradeWareClicked;
		uiCtrl.cbSetInhabitantSlots -= SetWorkerSlots;
		uiCtrl.cbReleaseSoldier -= ReleaseSoldier;
	}

	/// <summary>
	/// Step order matters: input sampling, then right-click orders, then the mode handler, then
	/// right-click cancel, then selection upkeep, shortcuts and cursor, and finally storing the
	/// last values used by next frame's change checks.
	/// </summary>
	virtual protected void Update() {

		// Too low so we can play with the UI panels while there is a demolish preview
		if (isMouseOverUI || mode != HandMode.DEMOLISH) {
			// The demolish cost label is hidden whenever the pointer is over UI or the mode is not
			// DEMOLISH. UpdateDemolishPreview turns it back on where a cost applies.
			if (uiCtrl.demolishCost.activeSelf) {
				uiCtrl.demolishCost.SetActive(false);
			}
		}

		// Control state vars
		_currPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
		// Screen-to-world conversion keeps the camera's depth in z. Zeroing it puts the point on
		// the 2D world plane before the tile lookup.
		_currPos.z=0;
		currTile = World.me.VectorToTile(currPos);
		// Shift has several meanings further down: it mirrors building placement, is passed
		// negated as the attack-move flag of move orders, changes road pathfinding, and is
		// forwarded to training orders.
		holdingShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

		leftMouseHold = Input.GetMouseButton(0);
		leftMouseRelease = Input.GetMouseButtonUp(0);
		leftMouseClick = Input.GetMouseButtonDown(0);

		rightMouseHold = Input.GetMouseButton(1);
		rightMouseRelease = Input.GetMouseButtonUp(1);
		rightMouseClick = Input.GetMouseButtonDown(1);

		bool altDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey (KeyCode.RightAlt);

		// If we're no longer casting, discard our current order.
		if (mode != HandMode.LMB_ORDER){
			selectedSpellIndex = -1;
		}

		// Once the window has run out, the remembered control-group key is forgotten, so a later
		// press counts as a first press.
		if (doubleClick > 0) {
			doubleClick -= Time.deltaTime;
		} else {
			lastKeyCode = KeyCode.None;
		}

		// Escape clears your selection
		if (!World.me.paused && Input.GetKeyDown(KeyCode.Escape)) {
			ClearSelection();
		}

		// Alt with a left click pings and takes priority. A right click with no pending order sets
		// a rally point if a building is selected. With units selected, it attacks the enemy under
		// the pointer or begins choosing a direction, and the move itself is sent on release in
		// UpdateDirection.
		if (currTile!=null && leftMouseClick && !isMouseOverUI && altDown) {
			// Alt+LeftClick to ping
			SendPingMessage(currTile);
		}	else if (currTile!=null && rightMouseClick && !isMouseOverUI && currOrder.Equals("")) {
			if (selectedBuilding!=null) {
				// Set rally points
				SetRallyPoint(currTile);
			} else if (selectedUnits.Count>0) {
				// Attack Order
				if (TryGetWidgetUnderMouse(Faction.LocalFaction, currPos, currTile, true, out Widget w)){
					AttackOrder(w);
				} else {
					// Move Order
					ChooseDirection();
				}
			}
		}

		// Must occur before the rest, so that it doesn't steal our mouse inputs.
		HandleHandMode();

		// Sampled after the right-click branch and HandleHandMode, so those steps use the previous
		// frame's value.
		isMouseOverUI = EventSystem.current.IsPointerOverGameObject();
		// SELECTING handles right clicks itself, and in CHOOSING_DIRECTION the right button is
		// what commits the move. A right click that entered CHOOSING_DIRECTION earlier in this
		// frame therefore does not cancel it here.
		if (mode!=HandMode.SELECTING && mode!=HandMode.CHOOSING_DIRECTION && rightMouseClick) {
			// Cancel your order by right clicking
			CancelOrder();
			uiCtrl.RevertPlacementPreviewToDefault();
		}

		if (selectedUnits.Count>0) {
			// Only the first unit is checked. SelectionLogic selects an uncontrollable unit only
			// on its own, so the selection is dropped once that unit's tile is no longer revealed
			// by fog.
			if (isUncontrollable(selectedUnits[0]) && !World.me.fogManager.IsRevealed(selectedUnits[0].tile.X, selectedUnits[0].tile.Y)) {
				ClearSelection();
			} else {
				// For all selected units, update the highlight
				for (int i=0; i<selectionCircles.Count; i++){
					selectionCircles[i].transform.position = new Vector3 (selectedUnits[i].X, selectedUnits[i].Y);
				}
			}
		}

		// Shortcut Keys
		UpdateControlGroups();


		//Change cursor
		UpdateCursor();
        
		// Store lastvars
        lastPos = currPos;
		// These stored values let the next frame detect tile and Shift changes.
		lastTile = currTile;
		lastShift = holdingShift;
	}

	/// <summary>
	/// Modes without a case here, such as SET_AREA and SET_OBJECT, get no per-frame input handling
	/// from this method.
	/// </summary>
	virtual protected void HandleHandMode()
	{
		switch (mode) {
		case HandMode.NOTHING:
			DetectSelectionInput ();
			break;
		case HandMode.SELECTING:
			UpdateSelection ();
			break;
		case HandMode.CHOOSING_DIRECTION:
			UpdateDirection();
			break;
		case HandMode.DEMOLISH:
			UpdateDemolishPreview ();
			break;
		case HandMode.LMB_ORDER:
			UpdateLMBOrder();
			break;

        /* CHOOSING PHASE */
		case HandMode.BUILDING:
			UpdateBuildingPreview ();
			break;
        case HandMode.TILEWORK:
			UpdateTileworkPreview ();
			break;

		}
	}

	/// <summary>
	/// Switching to any mode other than SELECTING or LMB_ORDER drops the current selection. The
	/// preview tilemap is always cleared.
	/// </summary>
	void ChangeHandMode(HandMode to){
		if (to!=HandMode.SELECTING && to!=HandMode.LMB_ORDER){
			ClearSelection();
		}
		mode=to;
		uiCtrl.ClearTilemap();
	}

	void OnChangeUITab(){
		ClearSelection ();
	}

	/// <summary>
	/// Runs while an order waits for a left click. It stops as soon as the selection is empty or
	/// the right button is clicked.
	/// </summary>
	virtual protected void UpdateLMBOrder()
	{
		// Cancel order if you have nothing selected
		if (selectedUnits.Count==0 || rightMouseClick) {
			CancelOrder ();
			return;
		}

		// Cast an ability
		if (currOrder.Equals ("Casting")) {
			PreviewSpell ();
		}
		else if (currOrder == "AttackMove") {
			UpdateAttackMoveOrder();
		}
	}

	/// <summary>
	/// "SetRallyPoint" acts on the selected building and then still passes through the unit checks
	/// below. The other orders need at least one selected unit.
	/// </summary>
	void HandleOrder(string order){
		// Handle Building Orders
		if (order=="SetRallyPoint"){
			if (selectedBuilding==null) {
				return;
			}
			SetRallyPoint(currTile);
		}

		// Handle generic orders
		if (selectedUnits.Count==0) {
			return;
		}
		if (order=="AttackMove" || order=="MergeFormation"){
			currOrder=order;
			mode=HandMode.LMB_ORDER;
		}
		else if (order=="RotateClockwise"){
			FacingOrder(1);
		}
		else if (order=="RotateAntiClockwise"){
			FacingOrder(-1);
		}
		else if (order=="Stop"){
			StopOrder();
		}
		else if (order.StartsWith("SetFormationShape")){
			// Keeps the text after the first underscore. For example, "SetFormationShape_Wedge"
			// gives "Wedge", which later move orders carry in place of the default "Square".
			currFormationShape = order.Split(new char[]{'_'})[1];
		}
		else {
			Debug.LogError("Unknown order: "+order);
		}
	}

	/// <summary>
	/// Resets only the pending order state and the direction indicator. The selection itself stays.
	/// </summary>
	void CancelOrder(){
		originalTile=null;
		mode = HandMode.NOTHING;
		currOrder = "";
		selectedSpellIndex=-1;
		directionIndicator.gameObject.SetActive(false);
	}

	/// <summary>
	/// A pending attack-move uses the minimap tile as its target, with the viewed soldier's ordered
	/// direction as facing. Otherwise, Alt with a fresh left press pings, and any other click moves
	/// the camera there while keeping its depth.
	/// </summary>
	void LeftClickedMinimap(Tile clickedTile){
		if (selectedUnits.Count>0 && mode==HandMode.LMB_ORDER && currOrder=="AttackMove") {
			// Give an attack move order if we have an attack move queued
			if (viewedUnit.TryGetComponent(out Soldier s)){
				currDirection = s.orderedDirection;
			}
			MoveOrder(clickedTile, !holdingShift);
			CancelOrder ();
			return;
		}

		if (Input.GetKey (KeyCode.LeftAlt) || Input.GetKey (KeyCode.RightAlt)) {
			if (Input.GetMouseButtonDown (0)) {
				SendPingMessage (clickedTile);
			}
		} else {
			Camera.main.transform.position = new Vector3 (
				clickedTile.PosX,
				clickedTile.PosY,
				Camera.main.transform.position.z
			);
		}

	}

	/// <summary>
	/// Units selected and no active mode: move order to the clicked tile. With no units but a
	/// building selected, the tile becomes its rally point.
	/// </summary>
	void RightClickedMinimap(Tile clickedTile){
		if (selectedUnits.Count > 0) {
			if (mode==HandMode.NOTHING) {
				if (viewedUnit.TryGetComponent(out Soldier s)){
					currDirection = s.orderedDirection;
				}
				MoveOrder (clickedTile, !holdingShift);
			}
		} else if (selectedBuilding != null) {
			SetRallyPoint(clickedTile);
		}
	}

	/// <summary>
	/// Anchors the drag at the current pointer and tile. The indicator sprite stays empty until
	/// UpdateDirection picks one.
	/// </summary>
	void ChooseDirection()
	{
		mode = HandMode.CHOOSING_DIRECTION;
		originalPos = currPos;
		originalTile = currTile;
		directionIndicator.gameObject.SetActive (true);
		directionIndicator.transform.position = new Vector3 (currTile.PosX, currTile.PosY);
		directionIndicator.sprite=null;
	}

	/// <summary>
	/// A left click or losing the viewed unit aborts. The order always goes to originalTile; the
	/// drag only picks the facing.
	/// </summary>
	protected void UpdateDirection(){
		if(leftMouseClick || viewedUnit==null){
			CancelOrder();
			return;
		}

		// Point in the direction of the mouse
		if (currTile!=null) {
			// Releasing on the anchor tile or within 0.5 world units keeps the viewed unit's
			// facing and shows sprite 8. Dragging one tile away uses the direction from the anchor
			// to that tile as the sprite index.
			if (currTile == originalTile || Vector2.Distance(currPos, originalPos)<=0.5f) {
				currDirection = viewedUnit.Direction;
				directionIndicator.sprite = directionSprites[8];
			} else {
				currDirection = originalTile.DirectionTo(currTile);
				directionIndicator.sprite = directionSprites[(int)currDirection];
			}
		}
		
		
		// A right-button release commits a plain right-drag. A left-button release commits only
		// when an order such as an attack-move is pending.
		if (rightMouseRelease || (leftMouseRelease && !currOrder.Equals(""))) {
			MoveOrder(originalTile, !holdingShift);
			CancelOrder();
		}
	}

	#region Button Callbacks 
	/// <summary>
	/// The distribution table is indexed by ware first, then by the type string.
	/// </summary>
	virtual protected void WareDistributionChanged(string type, Ware ware, byte value){
		Faction.LocalFaction.wareDistribution[ware][type]=value;
	}

	/// <summary>
	/// A rate is ignored, not clamped, when it is below the faction character's tax-minimum trait,
	/// above its tax-maximum trait, or outside 0 to 6.
	/// </summary>
	virtual protected void TaxesChanged(int newRate){
		if (Faction.LocalFaction.character.HasTrait(Character.Trait.Function.Tax_minimum, -1) && newRate < Faction.LocalFaction.character.GetTraitValue(Character.Trait.Function.Tax_minimum)){
			return;
		}
		if (Faction.LocalFaction.character.HasTrait(Character.Trait.Function.Tax_maximum, -1) && newRate > Faction.LocalFaction.character.GetTraitValue(Character.Trait.Function.Tax_maximum)){
			return;
		}
		if (newRate < 0 || newRate > 6) {
			return;
		}
		Faction.LocalFaction.taxRate=newRate;
	}

	/// <summary>
	/// Only rations from -1 to 2 are accepted. Any other value leaves the current rations
	/// unchanged.
	/// </summary>
	virtual protected void RationsChanged(int newRate){
		if (newRate < -1 || newRate > 2) {
			return;
		}
		Faction.LocalFaction.rations=newRate;
	}

	virtual protected void ConductResearch(Research research){
		Faction.LocalFaction.ConductResearch(research);
	}

	virtual protected void EventChoiceMade(int choice)
	{
		World.me.eventManager.MakeChoice(Faction.LocalFaction, choice);
	}

	/// <summary>
	/// targetId is used directly as an index into Faction.AllFactions.
	/// </summary>
	virtual protected void InteractWith(int targetId, InteractionType type) {
		Faction.AllFactions[targetId].RecieveDiplomaticMessage(Faction.LocalFaction, type);
	}

	/// <summary>
	/// Sent as an order at the current game tick, unlike the direct faction calls around it.
	/// </summary>
	virtual protected void FinishInteraction(bool accept) {
		new Order_FinishInteraction(World.me.gameTick, Faction.localFactionId, accept).TryProcess();
	}

	virtual protected void DelayDeclaration(int id){
		Faction.LocalFaction.DelayDeclaration(id);
	}

	virtual protected void SendPingMessage(Tile clickedTile){
		World.me.SendGenericNotification(null, Faction.LocalFaction, clickedTile);
	}
	#endregion

	/// <summary>
	/// The previewed building comes from the prototype named by uiCtrl.placingBuilding. The
	/// footprint is redrawn only when the tile or Shift state changes.
	/// </summary>
	protected void UpdateBuildingPreview(){
		if (isMouseOverUI){
			uiCtrl.ClearTilemap();
			return;
		}

		BuildingPrototype pBuilding = Prototypes.buildingPrototypes[uiCtrl.placingBuilding];

		if (leftMouseClick){
			// Placement uses this frame's tile and Shift state.
			PlaceBuilding();
			// Cultural, capitol and unit-training buildings are placed one per selection.
			// Other types stay in building mode for repeated placement.
			if (pBuilding.IsCultural() || pBuilding.classification==BuildingClass.Capitol || pBuilding.HasComponent<UnitTrainer>()){
				uiCtrl.ClearTilemap();
				CancelOrder();
				return;
			}
		} 
		if (currTile!=lastTile || holdingShift!=lastShift) {
			uiCtrl.ClearTilemap();
			if (currTile!=null) {
				if (!pBuilding.HasEnrance()){
					// Buildings without an entrance are never mirrored, so Shift is ignored for
					// the rest of this frame's preview.
					holdingShift = false;
				}

				// Draw mouse cursor
				Collision[] cols = pBuilding.pathmap.collision;
				// A 180-degree turn about Y flips the preview tiles horizontally, matching the
				// mirrored footprint that tile(x, y, true) returns.
				Quaternion mirror = holdingShift ? Quaternion.Euler (0,180,0) : Quaternion.identity;

				if (pBuilding.classification==BuildingClass.Shop){
					// Draw a circle around the building's center to see it's range of influence
					Tile center = currTile;
					for (int i=0; i<cols.Length; i++){
						// A bitwise test, because a collision entry can carry several flags. The
						// first Center entry is used as the circle's centre; without one, the
						// hovered tile is used.
						if ((cols[i].type & Collision.Type.Center) == Collision.Type.Center){
							center = cols[i].tile(currTile.X, currTile.Y, holdingShift);
							break;
						}
					}
					World.me.IterateCircle(center, Constants.GetShopRadius(pBuilding), (Tile t)=>{
						uiCtrl.HighlightTile(t, Constants.pointerColor, mirror);
					}, false);
				}

				for (int i=0; i<cols.Length; i++) {
					Tile t = cols[i].tile(currTile.X, currTile.Y, holdingShift);
					// Footprint tiles outside the map or masked by fog are not drawn. Preview code
					// 0 marks the body, 1 an invalid tile, 2 the entrance and 3 the walkable rim.
					if (t!=null && !World.me.fogManager.IsMasked(t.X, t.Y)){
						if(pBuilding.IsPlacementValid(cols[i], t, Faction.LocalFaction, holdingShift)){
							// Valid placement
							if (t==currTile && pBuilding.HasEnrance()){
								// Entrances 
								uiCtrl.PreviewTile(t,2, mirror);
							} else if (cols[i].type==Collision.Type.Walkable) {
								// Walkable tiles around their border
								uiCtrl.PreviewTile(t,3, mirror);
							} else {
								// The rest of the building
								uiCtrl.PreviewTile(t,0, mirror);
							}
						} else {
							// Invalid placement
							uiCtrl.PreviewTile(t,1, mirror);
						}
					}

				}

				// Border tiles are drawn only where they make placement invalid.
				Border[] bs = pBuilding.pathmap.border;
				for (int i=0; i<bs.Length; i++) {
					Tile t = bs[i].tile(currTile.X, currTile.Y, holdingShift);
					if (t!=null && !World.me.fogManager.IsMasked(t.X, t.Y) && !pBuilding.IsPlacementValid(bs[i], t, Faction.LocalFaction, holdingShift)){
						uiCtrl.PreviewTile(t,1, mirror);
					}
				}
			} 
		}
	}

	virtual protected void PlaceBuilding(){
		World.me.CreateBuilding(Faction.LocalFaction, uiCtrl.placingBuilding, currTile, holdingShift);
	}

	/// <summary>
	/// For "Trail" and "Road", a pathfinder runs from the anchor to the pointer, with the Shift
	/// state negated as its last argument. If it finds no path, the previous spots are kept. Any
	/// other tilework covers the rectangle between the two tiles.
	/// </summary>
	void GenerateTwSpots(){
		if (uiCtrl.placingTilework=="Trail" || uiCtrl.placingTilework=="Road") {
			// Try to guess where the player wants to put the road, or trail.
			PlayerRoadPathfinder roadPathfinder=new PlayerRoadPathfinder(Faction.LocalFaction, originalTile, currTile, !holdingShift);
			if (roadPathfinder.path!=null) {
				// The idea is to build a road exactly how the player cursor moved, but not how the player's character wanders around the area.
				tileworkSpots = roadPathfinder.path.ToArray();
			}
		} else {
			// Take a rectangle between the two points
			tileworkSpots = World.me.GetRect(originalTile, currTile);
		}
	}

	/// <summary>
	/// Orchards are placed one tile per click. Other tilework is dragged: a press sets
	/// originalTile, each tile change regenerates the spots, and the release places them all.
	/// </summary>
	virtual protected void UpdateTileworkPreview() {
		// Draws tilework placement, while also handling input.

		if (isMouseOverUI || currTile==null){
			uiCtrl.ClearTile(lastTile);
			return;
		}


		TileworkPrototype pTilework = Prototypes.tileworkPrototypes[uiCtrl.placingTilework];
		if (lastTile!=null && originalTile==null && pTilework.classification!=BuildingClass.Orchard) {
			// Wipe out the last hover
			uiCtrl.ClearTile(lastTile);
		}

		if (pTilework.classification==BuildingClass.Orchard) {
			// For Orchards, you just place them one by one
			if (currTile!=lastTile) {
				uiCtrl.ClearTilemap();
				Tile[] neighbours = currTile.GetNeighbours(true);
				
				// Besides the hovered tile, neighbours 0, 1 and 5 from GetNeighbours(true) are
				// previewed, each with its own validity.
				DrawTileworkPlacement(currTile, pTilework.IsPlacementValid(currTile, Faction.LocalFaction));
				DrawTileworkPlacement(neighbours[0], pTilework.IsPlacementValid(neighbours[0], Faction.LocalFaction));
				DrawTileworkPlacement(neighbours[1], pTilework.IsPlacementValid(neighbours[1], Faction.LocalFaction));
				DrawTileworkPlacement(neighbours[5], pTilework.IsPlacementValid(neighbours[5], Faction.LocalFaction));
			}

			if (leftMouseClick) {
				PlaceTilework(currTile);
			}
		} else {
			if (originalTile==null) {
				// If we don't have a rectangle to place, look to generate one
				if (leftMouseClick) {
					originalTile = currTile;
					GenerateTwSpots();
				} else {
					// Generic Preview
					DrawTileworkPlacement(currTile, pTilework.IsPlacementValid(currTile, Faction.LocalFaction));
				}
				// On the press frame, the anchor and spots are set here and drawn from the next
				// frame on.
				return;
			} else {
				// Generate (or update) a rectangle to place, in a frame after we've set originalTile

				// If we drag the cursor, then we'd need to update the placement rectangle.
				if (currTile!=lastTile) {
					GenerateTwSpots();
				}
			}

			if (tileworkSpots!=null) {
				uiCtrl.ClearTilemap();

				if (leftMouseRelease) {
					// If we released the mouse, then place a rectangle
					if (tileworkSpots.Length==1 && Faction.LocalFaction.myPlans.TryGetPlans(originalTile.X, originalTile.Y, out Structure s) && s.classification>=BuildingClass.Road){
						CancelTilework(originalTile);
					} else {
						for (int i=0; i<tileworkSpots.Length; i++) {
							PlaceTilework(tileworkSpots[i]);
						}
					}
					// Clearing the anchor ends the drag, so the next press starts a new one.
					originalTile=null;
					DrawTileworkPlacement(currTile, false);
				} else {
					for (int i=0; i<tileworkSpots.Length; i++) {
						DrawTileworkPlacement(tileworkSpots[i], pTilework.IsPlacementValid(tileworkSpots[i], Faction.LocalFaction));
					}
				}
			}
		}
	}

	/// <summary>
	/// Null tiles are skipped, so callers can pass neighbours or path tiles without checking them.
	/// Code 0 draws a valid tile and code 1 an invalid one.
	/// </summary>
	void DrawTileworkPlacement(Tile t, bool isValid){
		if (t!=null) {
			if (isValid)
				uiCtrl.PreviewTile(t, 0, Quaternion.identity);
			else if (t!=null) {
				uiCtrl.PreviewTile(t, 1, Quaternion.identity);
			}
		}
	}

	virtual protected void PlaceTilework(Tile at){
		World.me.CreateTilework(Faction.LocalFaction, uiCtrl.placingTilework, at);
	}

	/// <summary>
	/// Destroys whatever plan the local faction has at the tile. Callers check first that a plan
	/// exists there.
	/// </summary>
	virtual protected void CancelTilework(Tile at){
		Faction.LocalFaction.myPlans.GetPlansAt(at.X, at.Y).Destroy();
	}

	/// <summary>
	/// Checked in order: own plans are removed with no cost label. Own buildings and demolishable
	/// tilework show a cost of 30 or 5. Anything else is marked invalid. Holding the left button
	/// demolishes each tile swept over, except complete buildings, which first need confirmation.
	/// </summary>
	virtual protected void UpdateDemolishPreview()
	{
		// Wipe out the last hover
		if (lastTile != null) {
			uiCtrl.ClearTile(lastTile);
		}

		if (isMouseOverUI || currTile == null){
			return;
		}

		// Cleared every preview frame, so only a complete building hovered in this frame can be
		// queued for confirmation.
		demolishingTile=null;

		// We are hovering on our own plans, remove those without adding a new cost
		if (Faction.LocalFaction.myPlans.GetPlansAt(currTile.X, currTile.Y) != null) {
			uiCtrl.demolishCost.SetActive (false);
			uiCtrl.PreviewTile (currTile, 0, Quaternion.identity);
		} else if (currTile.building?.Faction==Faction.LocalFaction || currTile.tilework?.IsDemolishable(Faction.LocalFaction)==true) {
			// We are hovering over a valid entity that we can destroy
			uiCtrl.PreviewTile (currTile, 0, Quaternion.identity);
			if (!World.isEditMode) {
				if (!uiCtrl.demolishCost.activeSelf) {
					uiCtrl.demolishCost.SetActive (true);
				}
				// Unfinished buildings skip confirmation, and in edit mode demolishingTile is
				// never set, so everything is removed at once.
				if (currTile.building?.complete==true) {
					// We are hovering a complete building, confirm before demolish
					demolishingTile=currTile;
				}
			}
			uiCtrl.demolishCost.transform.position = Input.mousePosition;
			uiCtrl.demolishCost.GetComponent<Text> ().text = ((currTile.building == null) ? 5 : 30).ToString ();
		} else {
			// We are hovering an invalid spot
			uiCtrl.demolishCost.SetActive (false);
			uiCtrl.PreviewTile (currTile, 1, Quaternion.identity);
		}

		// Put it behind so the menus can be shown
		if (leftMouseHold) {
			// A complete building is not destroyed here. The hand mode is changed through uiCtrl
			// and the confirmation view is filled with the building's localized type, and
			// ConfirmDemolish performs the removal.
			if (demolishingTile == null) {
				DestroySomethingAt (currTile);
			} else {
				uiCtrl.ChangeHandMode (0);
				uiCtrl.demolishConfirmView.GetComponent<Text> ().text = TextTable.getValue ("ConfirmDemolish") + " " + TextTable.getValue (demolishingTile.building.Type) + "?";
				uiCtrl.ShowView (uiCtrl.demolishConfirmView);
			}

			uiCtrl.ClearTilemap();

			// eliminate a wall plan at the end.
			Structure s=Faction.LocalFaction.myPlans.GetPlansAt(currTile.X, currTile.Y);
			if (s!=null && s.classification>=BuildingClass.Road && !s.AllowsBuildAdjacency((Building)null)){
				CancelTilework(currTile);
			}
			uiCtrl.ClearTilemap();
		}


	}

	/// <summary>
	/// Called by the confirmation view. Clearing the tile afterwards keeps a second confirmation
	/// from acting on the same tile.
	/// </summary>
	void ConfirmDemolish(){
		if (demolishingTile!=null){
			DestroySomethingAt(demolishingTile);
			demolishingTile=null;
		}
	}

	/// <summary>
	/// Removes at most one thing per call, checked in order: own plan, own building, demolishable
	/// tilework. Plans are destroyed directly; buildings and tilework go through orders.
	/// </summary>
	virtual protected void DestroySomethingAt(Tile t){
		// Delete a structure plan of yours
		if (Faction.LocalFaction.myPlans.GetPlansAt(t.X, t.Y)!=null)
		{
			Structure s=Faction.LocalFaction.myPlans.GetPlansAt(t.X, t.Y);
			s.Destroy();
		}
		
		// Delete one of your buildings
		else if (t.building?.Faction==Faction.LocalFaction)
		{
			new Order_DestroyBuilding(World.me.gameTick, Faction.localFactionId, t.building).TryProcess();
		}
		
		// Delete a tilework plan of yours
		else if (t.tilework?.IsDemolishable(Faction.LocalFaction)==true)
		{
			new Order_DestroyTilework(World.me.gameTick, Faction.localFactionId, t.tilework).TryProcess();
		}
	}


	/// <summary>
	/// A left click starts ChooseDirection while currOrder keeps "AttackMove", so UpdateDirection
	/// sends the move on the left-button release.
	/// </summary>
	void UpdateAttackMoveOrder()
	{
		if (leftMouseClick && !isMouseOverUI) {
			ChooseDirection();
		}
	}


	/// <summary>
	/// The whole current selection moves together, carrying the chosen formation shape and facing.
	/// </summary>
	virtual protected void MoveOrder(Tile tile, bool attackMove){
		new Order_Move(World.me.gameTick, Faction.localFactionId, selectedUnits, tile, attackMove, currFormationShape, currDirection).TryProcess();
	}

	virtual protected void AttackOrder(Widget w){
		new Order_Attack(World.me.gameTick, Faction.localFactionId, selectedUnits, w).TryProcess();
	}

	/// <summary>
	/// Looks only at the single collider returned under the point. With onlyEnemy, units allied
	/// with f, including f's own, are rejected.
	/// </summary>
	protected bool TryGetUnitUnderMouse(Faction f, Vector2 pos, Tile t, bool onlyEnemy, out Unit u){
		if (DetectSelectableObject(pos, out GameObject selectableObject)){
			if (selectableObject.TryGetComponent(out UnitGraphics ug)){
				if (!onlyEnemy || (onlyEnemy && !ug.Data.Faction.IsAllyOf(f))) {
					u=ug.Data;
					return true;
				}
			}
		}
		u=null;
		return false;
	}

	/// <summary>
	/// Like TryGetUnitUnderMouse, but with onlyEnemy it also skips a unit standing on its own
	/// workplace's tile.
	/// </summary>
	protected bool TryGetWidgetUnderMouse(Faction f, Vector2 pos, Tile t, bool onlyEnemy, out Widget w){
		if (DetectSelectableObject(pos, out GameObject selectableObject)){
			if (selectableObject.TryGetComponent(out UnitGraphics ug)){
				if (!onlyEnemy || (onlyEnemy && ((ug.Data.workplace==null || ug.Data.tile!=ug.Data.workplace.tile) && !ug.Data.Faction.IsAllyOf(f)))) {
					w=ug.Data;
					return true;
				}
			}
		}
		w=null;
		return false;
	}

	/// <summary>
	/// 1 turns clockwise and -1 anticlockwise, as HandleOrder passes them.
	/// </summary>
	virtual protected void FacingOrder(int val){
		new Order_Rotate(World.me.gameTick, Faction.localFactionId, selectedUnits, val).TryProcess();
	}

	virtual protected void StopOrder(){
		new Order_Stop(World.me.gameTick, Faction.localFactionId, selectedUnits).TryProcess();
	}

	#region Spellcasting

	/// <summary>
	/// Spells with castRange of zero or less are cast at once. Others switch to LMB_ORDER with
	/// "Casting" so PreviewSpell waits for a target click.
	/// </summary>
	void InitSpellOrder(int spellIndex)
	{
		if (World.isEditMode) {
			// Don't allow spell casting in edit mode
			return;
		}

		if (viewedUnit.TryGetComponent(out Spellcaster sp) 
			&& sp.CanBeginCasting(viewedUnit, spellIndex) 
			&& sp.TryGetSpell(spellIndex, out Spell s)){
			if (s.castRange<=0){
				// Instant cast
				DoSpellOrder(spellIndex);
			} else {
				// Begin casting with Left Click Order
				currOrder="Casting";
				selectedSpellIndex = spellIndex;
				mode = HandMode.LMB_ORDER;
				DrawSpellPreview(true);
			}
		}
	}

	/// <summary>
	/// Replaces the selection with the viewed unit's home building and centres the camera on the
	/// home's tile.
	/// </summary>
	void GoToHome()
	{
		Unit u=viewedUnit;
		if (u!=null && u.home!=null){
			ClearSelection();
			SelectBuilding(u.home);
			Camera.main.transform.position = new Vector3 (
				u.home.tile.PosX,
				u.home.tile.PosY,
				Camera.main.transform.position.z
			);
		}
	}

	/// <summary>
	/// Instant spells target the caster's own tile. Spells with zero area of effect need a unit
	/// under the pointer, and area spells use the pointer tile plus any unit there. If a zero-area
	/// spell has no unit target, nothing is cast, but TriggerOrderCallback still runs.
	/// </summary>
	virtual protected void DoSpellOrder(int selectedSpell){
		if (viewedUnit.TryGetComponent(out Spellcaster sp) 
			&& sp.TryGetSpell(selectedSpell, out Spell s)){
			bool associateTarget = TryGetUnitUnderMouse(Faction.LocalFaction, currPos, currTile, false, out Unit target);

			if (s.castRange<=0){
				// Instant cast
				sp.CastSpell(viewedUnit, selectedSpell, viewedUnit.tile, null);
			} else if (s.areaOfEffect==0 && associateTarget) {
				// Targets must be units
				sp.CastSpell(viewedUnit, selectedSpell, null, target);
			} else if (s.areaOfEffect!=0) {
				sp.CastSpell(viewedUnit, selectedSpell, currTile, target);
			}
			viewedUnit.TriggerOrderCallback();
		}
	}

	/// <summary>
	/// Zero area of effect draws nothing. Area 1 highlights only the hovered tile. Larger areas
	/// highlight GetCircle(currTile, area); for example, an area of 3 gives the circle of radius 3
	/// around the pointer tile. init forces the first draw even if the tile has not changed.
	/// </summary>
	void DrawSpellPreview(bool init)
	{
		byte areaOfEffect=0;
		if (viewedUnit.GetComponent<Spellcaster>().TryGetSpell(selectedSpellIndex, out Spell s)) {
			areaOfEffect = s.areaOfEffect;
		}

		if (areaOfEffect==0) {
			return;
		}

		// AreaofEffect spells
		if (areaOfEffect>1 && (currTile!=lastTile || init) && currTile!=null) {
			uiCtrl.ClearTilemap();

			Tile[] tilesInRadius = World.me.GetCircle(currTile, areaOfEffect);

			for (int i=0; i<tilesInRadius.Length; i++){
				if (tilesInRadius[i]!=null){
					uiCtrl.HighlightTile(tilesInRadius[i], spellColor, Quaternion.identity);
				}
			}
		} else if ((currTile!=lastTile && lastTile!=null) || init) {
			uiCtrl.ClearTile(lastTile);
			uiCtrl.HighlightTile(currTile, spellColor, Quaternion.identity);
		}
	}

	/// <summary>
	/// Redraws the preview, then cancels on a right click or an empty selection. A left click on a
	/// tile casts and leaves casting mode.
	/// </summary>
	void PreviewSpell(){
		DrawSpellPreview(false);

		// Cancel order by right clicking
		if (rightMouseClick || selectedUnits.Count==0) {
			CancelOrder();
			uiCtrl.ClearTilemap();
		}

		// Cast order
		if (currTile!=null && leftMouseClick) {
			DoSpellOrder(selectedSpellIndex);
			CancelOrder();
			uiCtrl.ClearTilemap();
		}
	}

	#endregion

	#region UnsortedOrders
	/// <summary>
	/// Rally points are set only for unit trainers or for buildings whose classification is at most
	/// Storehouse. This relies on the order of the BuildingClass values.
	/// </summary>
	virtual protected void SetRallyPoint(Tile tile){
		if (selectedBuilding.HasComponent<UnitTrainer>() || selectedBuilding.classification<=BuildingClass.Storehouse){
			new Order_SetRallyPoint(World.me.gameTick, Faction.localFactionId, selectedBuilding, tile).TryProcess();
		}
	}

	/// <summary>
	/// Shift state is forwarded into the training order.
	/// </summary>
	virtual protected void OnTrainUnit(string ut){
		if (selectedBuilding==null) {
			Debug.LogError("Trying to train a unit without anything selected.");
			return;
		}

		Order_TrainUnit trainOrder = new Order_TrainUnit(World.me.gameTick, Faction.localFactionId, selectedBuilding, ut, holdingShift);
		trainOrder.TryProcess();
	}

	/// <summary>
	/// Unlike training, cancelling edits the trainer's queue directly instead of sending an order.
	/// </summary>
	virtual protected void OnTrainUnitCancel(int queuePosition){
		if (selectedBuilding==null) {
			Debug.LogError("Trying to cancel unit training without anything selected.");
			return;
		} else if (selectedBuilding.TryGetComponent(out UnitTrainer ut)) {
			ut.RemoveUnitFromQueue(queuePosition);
		}
	}

	#endregion
	#region Caravanserai
	virtual protected void OnCaravanReleased(){
		if (selectedBuilding!=null) {
			Order_ReleaseCaravan releaseOrder = new Order_ReleaseCaravan(World.me.gameTick, Faction.localFactionId, selectedBuilding);
			releaseOrder.TryProcess();
		} else {
			Debug.LogError ("Tried to release a caravan without a building selected!");
		}
	}

	/// <summary>
	/// The amount is narrowed to short before the transfer.
	/// </summary>
	virtual protected void OnChangeCaravanWares(int val, Ware ware){
		selectedBuilding.TransferCaravanWares(ware, (short)val);
	}
	#endregion
	#region Generic Buildings with commands 
	virtual protected void ToggleCommandButtons(byte whichButton){
		if (selectedBuilding==null) {
			Debug.LogError ("Tried to toggle a command button without a building selected!");
			return;
		}
		Order_ToggleBuildingButton order = new Order_ToggleBuildingButton(World.me.gameTick, Faction.localFactionId, selectedBuilding, whichButton);
		order.TryProcess();
	}
	#endregion
	#region Resource Buildings
	/// <summary>
	/// With a building of more than two ware types selected, selection mode shows the ware's count
	/// in the building and in its first inhabitant's Transporter. Otherwise the click toggles the
	/// ware. The doodad and unit branches also reach ToggleWare, which acts only on a selected
	/// building.
	/// </summary>
	void OnWareButtonClicked(int pointerId, Ware ware, bool selectingWares)
	{
		if (selectedBuilding != null // If we have something selected
		    && selectedBuilding.GetWareTypesCount() > 2){ // and have more than 1 ware
			if (selectingWares){
				// Change which one to draw on a mouse
				uiCtrl.SelectWare(ware, selectedBuilding.GetWareCount(ware), selectedBuilding.Inhabitant(0).GetComponent<Transporter>().GetWareCount(ware));
			} else {
				ToggleWare(pointerId, ware);
			}
		} 
		// Allow treasure to be looted without selecting wares
		else if (selectedDoodad?.Type=="Treasure") {
			
			ToggleWare(pointerId, ware);

		} else if (viewedUnit != null) {
			// Toggle Ware
			ToggleWare(pointerId, ware);
		}
	}

	/// <summary>
	/// Acts only when pointerId is -1 and the selected building takes the ware as an input.
	/// </summary>
	virtual protected void ToggleWare(int pointerId, Ware ware)
	{
		if (pointerId == -1 && selectedBuilding?.IsWareAnInput(ware)==true){
			selectedBuilding.ToggleWare(ware);
		}
	}
	#endregion
	/// <summary>
	/// Swaps the building selection for the chosen inhabitant, centres the camera on it and raises
	/// the unit-selected event.
	/// </summary>
	void GoToCivilian(int index){
		if (selectedBuilding==null || selectedBuilding.Inhabitant(index)==null) {
			Debug.LogError("Tried to GoToCivilian with an invalid building selected");
		} else {
			Unit go=selectedBuilding.Inhabitant(index);

			ClearSelection();
			Camera.main.transform.position = new Vector3 (
				go.X,
				go.Y,
				Camera.main.transform.position.z
			);
			SelectUnit(go);
			viewedUnit = go;
			cbUnitSelected?.Invoke(selectedUnits, viewedUnit);
		}
	}
	virtual protected void OnTradeWareClicked(Ware w, int count, bool sell){
		World.me.marketManager.TradeWare(Faction.LocalFaction, w, count, sell);
	}
	virtual protected void SetWorkerSlots(int i){
		if (selectedBuilding!=null) {
			// Sent as an order carrying the building and the new slot value.
			new Order_SetWorkerSlots(World.me.gameTick, Faction.localFactionId, selectedBuilding, i).TryProcess();
		}
	}
	virtual protected void ReleaseSoldier(int i, bool isRanged){
		if (selectedBuilding!=null) {
			// The order carries the building and whether a ranged soldier is wanted.
			new Order_ReleaseSoldier(World.me.gameTick, Faction.localFactionId, selectedBuilding, isRanged).TryProcess();
		}
	}

	/// <summary>
	/// True when the pointer has not moved from originalPos, within float tolerance.
	/// </summary>
	bool IsSelectingSingleObject()
	{
		return Mathf.Approximately(currPos.x, originalPos.x) && Mathf.Approximately(currPos.y, originalPos.y);
	}

	/// <summary>
	/// Each left click outside the UI first clears the selection, then picks in priority order:
	/// unit, selectable doodad, own building or plan, otherwise a selection box.
	/// </summary>
	protected void DetectSelectionInput()
	{
		if (!isMouseOverUI) {
			if (leftMouseClick) {
				ClearSelection();
				if (DetectSelectableObject(currPos, out GameObject selectableObject) && selectableObject.TryGetComponent(out UnitGraphics ug))
				{
					// Only a unit collider under the cursor is selected here. Other colliders fall
					// through to the checks below.
					viewedUnit = ug.Data;
					SelectUnit(viewedUnit);
					ShowSelectionUI();

					// Double click to select other units of same type in the field
					if (doubleClick > 0 && !isUncontrollable(viewedUnit)){
						SelectionLogic (
							Camera.main.ScreenToWorldPoint(new Vector3(0, (Screen.height+Screen.width)/12f)),
							Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height)),
							viewedUnit.Type
						);
					} else {
						doubleClick = doubleClickTimer;
					}

				} else if (currTile?.doodad?.IsSelectable() == true) {
					// Doodads
					selectedDoodad = currTile.doodad;
					cbDoodadSelected?.Invoke(selectedDoodad);
				} else if (IsBuildingUnderMouse(out Building b)) {
					// Buildings
					SelectBuilding(b);
				} else if (leftMouseHold) {
					// Begin drawing box
					mode = HandMode.SELECTING;
					// The box anchor is stored in screen coordinates, because the box is a UI
					// rect.
					currScreenPos = Input.mousePosition;
					originalPos = Input.mousePosition;
					selectionBox.transform.position = originalPos;
					selectionTransform.sizeDelta = Vector2.zero;
					selectionBox.SetActive(true);
				}
			}
		}
	}

	/// <summary>
	/// Own selectable buildings, or any building in edit mode, come first. Failing that, a planned
	/// building of the local faction on the tile is returned.
	/// </summary>
	bool IsBuildingUnderMouse(out Building b){
		if (currTile!=null) {
			if (currTile.building!=null && ((currTile.building.Faction==Faction.LocalFaction && currTile.building.IsSelectable()) || World.isEditMode)) {
				b=currTile.building;
				return true;
			}
			// Planned buildings can be selected too
			Structure plans=Faction.LocalFaction.myPlans.GetPlansAt(currTile.X, currTile.Y);
			if (plans is Building plannedBuilding) {
				b=plannedBuilding;
				return true;
			}
		}
		b=null;
		return false;
	}

	/// <summary>
	/// The previous selection is cleared only when a building was already selected. The same
	/// handler is subscribed to destroy and, for unfinished buildings, to completion, so either
	/// event clears the selection.
	/// </summary>
	public void SelectBuilding(Building b)
	{
		if (selectedBuilding!=null) {
			ClearSelection();
		}
		selectedBuilding = b;
		selectedBuilding.cbOnDestroy += OnSelectedBuildingDestroy;
		if (!selectedBuilding.complete) {
			selectedBuilding.cbOnComplete += OnSelectedBuildingDestroy;
		}
		// The marker is shown only when a rally point is set and differs from the building's
		// outside tile.
		if (selectedBuilding.RallyPoint!=null && selectedBuilding.RallyPoint!=selectedBuilding.outsideTile){
			rallyPoint.SetActive(true);
			rallyPoint.transform.position = new Vector3 (
				selectedBuilding.RallyPoint.PosX,
				selectedBuilding.RallyPoint.PosY
			);
		}
		cbBuildingSelected?.Invoke(selectedBuilding);
	}

	/// <summary>
	/// A right click outside the UI drops the box. Releasing the left button selects between the
	/// world position of the box anchor and the current pointer.
	/// </summary>
	protected void UpdateSelection()
	{
		if (rightMouseClick && !isMouseOverUI) {
			mode = HandMode.NOTHING;
			selectionBox.SetActive(false);
			return;
		}
		
		if (leftMouseHold) {
			DrawSelection();
		} else {
			// End Drawing Box
			SelectionLogic(
				Camera.main.ScreenToWorldPoint(originalPos),
				currPos
			);
			mode = HandMode.NOTHING;
			selectionBox.SetActive(false);
		}
	}

	/// <summary>
	/// The UI box only grows towards positive x and y, so each quadrant gets a rotation, with the
	/// extents swapped to match. Example: dragging 100 px right and 50 px down gives a rotation of
	/// 270 degrees and a size of (50, 100).
	/// </summary>
	void DrawSelection() {
		// Do the mouse dragging logic
		currScreenPos = Input.mousePosition;
		Vector3 deltaPos = currScreenPos - originalPos;
		if (deltaPos.x > 0 && deltaPos.y > 0) { //Quadrant 1
			selectionBox.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
		} else if (deltaPos.x < 0 && deltaPos.y < 0) { //Quadrant 3
			selectionBox.transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
			deltaPos.x = Mathf.Abs(deltaPos.x);
			deltaPos.y = Mathf.Abs(deltaPos.y);
		} else if (deltaPos.x > 0 && deltaPos.y < 0) { //Quadrant 4
			selectionBox.transform.localRotation = Quaternion.Euler(0f, 0f, 270f);
			float temp = deltaPos.x;
			deltaPos.x = Mathf.Abs(deltaPos.y);
			deltaPos.y = temp;
		} else if (deltaPos.x < 0 && deltaPos.y > 0) { //Quadrant 2
			selectionBox.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
			float temp = deltaPos.y;
			deltaPos.y = Mathf.Abs(deltaPos.x);
			deltaPos.x = temp;
		}
		selectionTransform.sizeDelta = deltaPos;

	}

	/// <summary>
	/// The unselected events fire before each part is cleared, so listeners still see the object
	/// being dropped.
	/// </summary>
	public void ClearSelection()
	{
		CancelOrder();
		if (selectedUnits.Count > 0) {
			cbUnitUnselected?.Invoke(viewedUnit);
			ClearSelectedUnits();
		}
		if (selectedBuilding != null) {
			cbBuildingUnselected?.Invoke(selectedBuilding);
			ClearSelectedBuilding ();
		} 
		if (selectedDoodad!=null) {
			cbDoodadUnselected?.Invoke(selectedDoodad);
			selectedDoodad = null;
		}
	}

	/// <summary>
	/// Circles go back to the pool, and the death and status handlers are removed, so cleared units
	/// no longer call back into this selection.
	/// </summary>
	void ClearSelectedUnits()
	{
		viewedUnit = null;
		for (int i=0; i<selectionCircles.Count; i++){
			SimplePool.Despawn(selectionCircles[i]);
		}
		for (int i = 0; i < selectedUnits.Count; i++)
		{
			selectedUnits[i].cbOnDeath -= OnSelectedUnitDeath;
			selectedUnits[i].cbOnUnitStatusChange -= OnSelectedUnitHide;
		}
		selectionCircles.Clear();
		selectedUnits.Clear();
	}

	void ClearSelectedBuilding() {
		if (selectedBuilding==null) {
			Debug.LogError ("Selected building has already been cleared");
		} else {
			selectedBuilding.cbOnDestroy -= OnSelectedBuildingDestroy;
			if (!selectedBuilding.complete) {
				selectedBuilding.cbOnComplete -= OnSelectedBuildingDestroy;
			}
			selectedBuilding = null;
			if (rallyPoint.activeSelf) {
				rallyPoint.SetActive (false);
			}
		}

	}

	/// <summary>
	/// Also runs when an unfinished selected building completes, because SelectBuilding subscribes
	/// it to both events.
	/// </summary>
	void OnSelectedBuildingDestroy(Building b)
	{
        ClearSelection();
	}

	/// <summary>
	/// Units that are AI-controlled or belong to another faction are uncontrollable. In edit mode
	/// every unit counts as controllable.
	/// </summary>
	bool isUncontrollable(Unit u)
	{
		return (u.IsAIControlled() || u.Faction!=Faction.LocalFaction) && !World.isEditMode;
	}

	/// <summary>
	/// Own controllable units in the area are added, each once. The viewed unit is skipped because
	/// it is already selected during a double-click. Only if none are found and nothing is already
	/// selected is the first uncontrollable unit selected alone, so own and foreign units never
	/// mix.
	/// </summary>
	void SelectionLogic(Vector3 startPos, Vector3 endPos, string specificType = null) {
		Collider2D[] col = Physics2D.OverlapAreaAll(startPos, endPos);
		
		//check each selected object
		List<Unit> unitsInSelection = new List<Unit>();
		Unit enemyInSelection = null;
		for (int i=0; i<col.Length; i++){
			if (col[i].TryGetComponent<UnitGraphics>(out UnitGraphics ug) && ug.Data!=viewedUnit &&
				(specificType==null || ug.Data.Type==specificType)){
				if (isUncontrollable(ug.Data)){
					if (selectedUnits.Count==0 && enemyInSelection==null){
						enemyInSelection = ug.Data;
					}
					continue;
				}
				if (!unitsInSelection.Contains(ug.Data)){
					unitsInSelection.Add(ug.Data);
				}
			}
		}

		if (unitsInSelection.Count>0){
			for (int i=0; i<unitsInSelection.Count; i++) {
				SelectUnit(unitsInSelection[i]);
			}
			// The first selected unit becomes the viewed one; after a double-click, that is still
			// the unit that was clicked.
			viewedUnit = selectedUnits[0];
			cbUnitSelected?.Invoke(selectedUnits, viewedUnit);
		} else if (enemyInSelection!=null){
			SelectUnit(enemyInSelection);
			viewedUnit = enemyInSelection;
			cbUnitSelected?.Invoke(selectedUnits, viewedUnit);
		}
	}

	/// <summary>
	/// Spawns a pooled circle under this object, scaled by the unit prototype's radius. It is green
	/// for own units or in edit mode, yellow for allies and red otherwise. The circle and the unit
	/// are appended at the same index.
	/// </summary>
	public void SelectUnit(Unit u)
	{
		// Select a unit in an Ally units
		GameObject circle = SimplePool.Spawn(uiCtrl.selectionCirclePrefab, new Vector3(u.X, u.Y));
		if (circle.transform.parent!=transform){
			circle.transform.SetParent(transform);
		}
		float scale = Prototypes.unitPrototypes[u.Type].selectionCircleRadius;
		circle.transform.localScale = new Vector3(scale, scale);
		if (u.Faction==Faction.LocalFaction || World.isEditMode) {
			circle.GetComponent<SpriteRenderer>().color = Color.green;
		} else if (u.Faction.IsAllyOf(Faction.LocalFaction)) {
			circle.GetComponent<SpriteRenderer>().color = Color.yellow;
		} else {
			circle.GetComponent<SpriteRenderer>().color = Color.red;
		}

		selectionCircles.Add (circle);

		u.cbOnDeath += OnSelectedUnitDeath;
		u.cbOnUnitStatusChange += OnSelectedUnitHide;
		selectedUnits.Add(u);
	}

	/// <summary>
	/// Falls back to the first selected unit when none is being viewed, so the UI always gets a
	/// unit.
	/// </summary>
	public void ShowSelectionUI()
	{
		if (viewedUnit==null) {
			viewedUnit = selectedUnits[0];
		}
		cbUnitSelected?.Invoke(selectedUnits, viewedUnit);
	}

	void OnSelectedUnitDeath(Unit u) {
		// The index is looked up before removal so the matching circle in the parallel list is
		// despawned.
		int i = selectedUnits.IndexOf(u);
		SimplePool.Despawn (selectionCircles[i]);
		selectionCircles.RemoveAt(i);
		selectedUnits.Remove(u);
		// When the viewed unit dies, the UI is told, and the next remaining unit, if any, becomes
		// the viewed one.
		if (u==viewedUnit) {
			cbUnitUnselected?.Invoke(viewedUnit);
			viewedUnit = null;
			if (selectedUnits.Count>0) {
				viewedUnit = selectedUnits[0];
				cbUnitSelected?.Invoke(selectedUnits, viewedUnit);
			}
		}
		u.cbOnDeath -= OnSelectedUnitDeath;
		u.cbOnUnitStatusChange -= OnSelectedUnitHide;
	}

	/// <summary>
	/// Runs on any status change. Only a unit that has become hidden clears the selection, and it
	/// clears all of it.
	/// </summary>
	void OnSelectedUnitHide(Unit u){
		if (u.IsHidden) {
			ClearSelection();
		}
	}
 
	/// <summary>
	/// Skipped in edit mode and while a text field has focus. Left Ctrl with a digit stores the
	/// selection. A digit alone recalls the group, and pressing the same digit again within 0.3
	/// seconds centres the camera on the viewed unit.
	/// </summary>
	void UpdateControlGroups()
	{
		if (World.isEditMode || UIController.inputFieldInFocus) {
			return;
		}
		if (Input.GetKey(KeyCode.LeftControl) && selectedUnits.Count>0) {
			// Set a control group
			for (int i=0; i<controlGroups.Length; i++)
			{
				// KeyCode.Alpha1 + i maps groups 0 to 8 onto the number keys 1 to 9.
				if (Input.GetKeyDown(KeyCode.Alpha1 + i))
				{
					AssignControlGroup(controlGroups[i]);
					return;
				}
			}
		}
		// Use a control group
		for (int i=0; i<controlGroups.Length; i++)
		{
			KeyCode shortcutKey = KeyCode.Alpha1 + i;
			if (controlGroups[i].Count>0 && Input.GetKeyDown(shortcutKey))
			{
				// Center on the currently selected unit.
				if (doubleClick>0 && lastKeyCode==shortcutKey && selectedUnits.Contains(viewedUnit)){
					Camera.main.transform.position = new Vector3 (
						viewedUnit.X,
						viewedUnit.Y,
						Camera.main.transform.position.z
					);
					doubleClick = 0;
					lastKeyCode = KeyCode.None;
				} else {
					SelectControlGroup(controlGroups[i]);
					lastKeyCode = shortcutKey;
					doubleClick = doubleClickTimer;
				}
			}
		}

	}

	/// <summary>
	/// Old members lose their death handler before the group is replaced. Each new member gets one,
	/// so dead units leave every group.
	/// </summary>
	void AssignControlGroup(List<Unit> controlGroup){
		if (World.isEditMode) {
			return;
		}
		for (int i=0; i<controlGroup.Count; i++){
			controlGroup[i].cbOnDeath -= RemoveUnitFromControlGroup;
		}
		controlGroup.Clear();
		for (int i = 0; i < selectedUnits.Count; i++) {
			selectedUnits[i].cbOnDeath += RemoveUnitFromControlGroup;
			controlGroup.Add(selectedUnits[i]);
		}
	}

	/// <summary>
	/// Hidden members stay in the group but are not selected. Random.Range with int bounds excludes
	/// the upper bound, so any member can become the viewed unit; the caller only reaches this with
	/// a non-empty group.
	/// </summary>
	void SelectControlGroup(List<Unit> controlGroup){
		CancelOrder();
		ClearSelection();
		// rerender selection UI and update our viewfield
		for (int j=0; j<controlGroup.Count; j++) {
			if (!controlGroup[j].IsHidden) {
				SelectUnit(controlGroup[j]);
			}
		}
		viewedUnit = controlGroup[UnityEngine.Random.Range(0, controlGroup.Count)];
		cbUnitSelected?.Invoke(selectedUnits, viewedUnit);
	}

	/// <summary>
	/// Removes the unit from every group that holds it and drops its death handler.
	/// </summary>
	void RemoveUnitFromControlGroup(Unit u){
		for (int i=0; i<controlGroups.Length; i++) {
			if (controlGroups[i].Contains(u)) {
				controlGroups[i].Remove(u);
			}
		}
		u.cbOnDeath -= RemoveUnitFromControlGroup;
	}


	/// <summary>
	/// Priority order: hidden cursor while placing a building or choosing a direction, then the
	/// selection cursor, area or object setting, casting, attack-move, fog or off-map, and finally
	/// what lies under the pointer.
	/// </summary>
	public void UpdateCursor(){
		// Don't render a sprite if we have something other than a single cursor
		if (!isMouseOverUI && (mode==HandMode.BUILDING || mode==HandMode.CHOOSING_DIRECTION)) {
			Cursor.visible=false;
			return;
        }

		Cursor.visible=true;
		if (mode == HandMode.SELECTING) {
			Cursor.SetCursor(cursorSelect, Vector2.zero, CursorMode.Auto);
			return;
		} 
		
		if (mode == HandMode.SET_AREA || mode == HandMode.SET_OBJECT){
			Cursor.SetCursor(cursorSpellInvalid, Vector2.zero, CursorMode.Auto);
			return;
		}

		if (mode==HandMode.LMB_ORDER && currOrder=="Casting"){
			// Spell validity is checked only on game ticks divisible by 5 (0, 5, 10 and so on).
			// Between them, the last casting cursor stays.
			if (World.me.gameTick%5==0 && 
				viewedUnit.GetComponent<Spellcaster>().TryGetSpell(selectedSpellIndex, out Spell s)){
			DetectSelectableObject (currPos, out GameObject go);
			UnitGraphics ugT = go?.GetComponent<UnitGraphics>();
				if ((s.areaOfEffect==0 && ugT!=null && s.IsCastable(viewedUnit, currTile, ugT.Data)) ||
					(s.areaOfEffect!=0 && s.IsCastable(viewedUnit, currTile, ugT?.Data))) {
						Cursor.SetCursor(cursorSpellValid, Vector2.zero, CursorMode.Auto);
				} else  {
					Cursor.SetCursor(cursorSpellInvalid, Vector2.zero, CursorMode.Auto);
				}
			}
			return;
		} else if (mode == HandMode.LMB_ORDER && currOrder=="AttackMove") {
			Cursor.SetCursor(cursorAttack, Vector2.zero, CursorMode.Auto);
			return;
		}

		if (currTile==null || World.me.fogManager.IsMasked(currTile.X, currTile.Y)){
			Cursor.SetCursor(cursor, Vector2.zero, CursorMode.Auto);
			return;
		}
				
		// Special cursor
		if (!isMouseOverUI && !World.isEditMode && currTile.building?.Faction==Faction.LocalFaction && currTile.building.HasComponent<Garrison>() &&
			selectedUnits.FirstOrDefault(u=>u.Faction==Faction.LocalFaction && u.HasClassification(UnitClass.Conqueror))!=null) {
			Cursor.SetCursor(cursorGoInside, Vector2.zero, CursorMode.Auto);
		} else if (!isMouseOverUI && !World.isEditMode && TryGetWidgetUnderMouse(Faction.LocalFaction, currPos, currTile, true, out Widget w) && 
			selectedUnits.FirstOrDefault(u=>u.Faction==Faction.LocalFaction && !u.IsAIControlled() && u.HasAttack() && w.CanBeAttackedBy(u))!=null) {
			Cursor.SetCursor(cursorAttack, Vector2.zero, CursorMode.Auto);
		} else  if (!isMouseOverUI && IsTileInspectableBy(currTile, Faction.LocalFaction))		{
			Cursor.SetCursor(cursorInspect, Vector2.zero, CursorMode.Auto);
		} else {
			Cursor.SetCursor(cursor, Vector2.zero, CursorMode.Auto);
		}
	}

	/// <summary>
	/// Ignores tile for the building and collider checks: those use currTile and currPos. Own plans
	/// count only when their class is below Road.
	/// </summary>
	bool IsTileInspectableBy(Tile tile, Faction faction){
		if (tile==null) {
			return false;
		}
		if (IsBuildingUnderMouse(out Building _)) {
			return true;
		}
		if (tile.doodad?.IsSelectable()==true) {
			return true;
		}
		if (faction.myPlans?.GetPlansAt(tile.X, tile.Y)!=null && faction.myPlans.GetPlansAt(tile.X, tile.Y).classification < BuildingClass.Road){
			return true;
		}

		// Any collider under the pointer counts as inspectable.
		if (Physics2D.OverlapPoint(currPos)!=null) {
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns whichever single collider OverlapPoint gives. Callers decide what counts by looking
	/// for components such as UnitGraphics.
	/// </summary>
	protected bool DetectSelectableObject(Vector2 pos, out GameObject selectableObject)
	{
		Collider2D hits = Physics2D.OverlapPoint(pos);
		if (hits != null)
		{
			selectableObject = hits.gameObject;
			return true;
		}
		selectableObject = null;
		return false;
	}
}
