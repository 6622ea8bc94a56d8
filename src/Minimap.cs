/*
 * Keeps a texture with one pixel per world tile, colored by what occupies that tile, and draws a
 * camera-outline rectangle over it. Init paints every pixel once, then subscribes to world, fog
 * and per-object callbacks so that only the affected tiles are repainted with SetPixel. Update
 * uploads those pixel writes about once a second and turns the cursor position over the minimap
 * into a tile for the click events. Notifications that carry a tile spawn a colored ping on the
 * minimap. Init has to run before the first Update, since Update uses the texture and the camera
 * references Init sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// Raised every frame the left button is held over the minimap, with the tile under the cursor,
    /// so dragging keeps firing.
    /// </summary>
    public event Action<Tile> cbOnLeftClickMinimap;
    /// <summary>
    /// Raised only on the frame the right button goes down.
    /// </summary>
    public event Action<Tile> cbOnRightClickMinimap;

    /// <summary>
    /// Ping color for notifications that carry no faction.
    /// </summary>
    private Color basePingClr = new Color(0.77f, 0.77f, 0.77f);

    private CameraController cameraCtrl;
    [SerializeField]
    private RectTransform minimapClicker;
    [SerializeField]
    private GameObject cameraPointer;
    private RectTransform camTransform;

    [SerializeField]
    private RawImage minimap;
    private Texture2D minimapTex;

    [SerializeField]
    private GameObject pingPrefab;

    /// <summary>
    /// Only while this is true does UpdateMinimapCamera map the cursor to a tile and raise click
    /// events.
    /// </summary>
    bool isMouseOverMinimap;
    /// <summary>
    /// Seconds until the next texture upload; it starts at 0, so the first Update uploads.
    /// </summary>
    float interval;

    /// <summary>
    /// (width + height) / 14: a 100x100 map gives about 14.29, which then divides the camera zoom
    /// to size the pointer.
    /// </summary>
    float mapSize;

    /// <summary>
    /// Priority order: a living unit on a revealed tile, then a building, then tilework (never
    /// signposts, and traps only if their faction shares vision with the local faction), then a
    /// blocking doodad or tree, then terrain. When saving is true, the first three are skipped, so
    /// only doodads and terrain are drawn.
    /// </summary>
    public static Color GetPixelColorForTile(Tile t, bool saving = false)
    {
        Color clr = Color.black;

        if (!saving && t.unit != null && t.unit.State != State.Dead && World.me.fogManager.IsRevealed(t.X, t.Y))
        {
            clr = Faction.MinimapColors[t.unit.Faction.color];
        }
        else if (!saving && t.building != null)
        {
            clr = Faction.MinimapColors[t.building.Faction.color];
        }
        else if (!saving && t.tilework != null && t.tilework.classification != BuildingClass.Signpost
                && (t.tilework.classification != BuildingClass.Trap || t.tilework.Faction.SharesVisionWith(Faction.LocalFaction)))
        {
            // Multiplying by gray halves each channel, so tilework shows as a darker faction
            // color, e.g. (1, 0, 0) becomes (0.5, 0, 0).
            clr = Faction.MinimapColors[t.tilework.Faction.color] * Color.gray;
        }
        else if (t.doodad != null && t.doodad.Type != "PathBlocker" && (!t.doodad.IsWalkable() || t.doodad.Type == "Tree"))
        {
            // A doodad that passes the check above but has no case here stays black.
            switch (t.doodad.Type)
            {
                case "Mountain_4x4":
                case "Mountain_2x2":
                case "Mountain_1x1":
                case "Ruins":
                    clr.r = 0.33f;
                    clr.g = 0.32f;
                    clr.b = 0.28f;
                    break;
                case "Stone":
                    clr.r = 0.6f;
                    clr.g = 0.6f;
                    clr.b = 0.6f;
                    break;
                case "Tree":
                    clr.r = 0.15f;
                    clr.g = 0.35f;
                    clr.b = 0.15f;
                    break;
            }
        }
        else switch (t.Type)
        {
            case TileType.Dirt:
                clr.r = 0.6f;
                clr.g = 0.45f;
                clr.b = 0.25f;
                break;
            case TileType.CrackedDirt:
                clr.r = 0.45f;
                clr.g = 0.35f;
                clr.b = 0.15f;
                break;
            case TileType.GrassyDirt:
                clr.r = 0.54f;
                clr.g = 0.53f;
                clr.b = 0.17f;
                break;
            case TileType.Grass:
                clr.r = 0.43f;
                clr.g = 0.5f;
                clr.b = 0.1f;
                break;
            case TileType.PineNeedles:
                clr.r = 0.56f;
                clr.g = 0.41f;
                clr.b = 0.16f;
                break;
            case TileType.Marshland:
                clr.r = 0.29f;
                clr.g = 0.42f;
                clr.b = 0.18f;
                break;
            case TileType.Shallows:
                clr.r = 0.44f;
                clr.g = 0.47f;
                clr.b = 0.4f;
                break;
            case TileType.ShallowWater:
                clr.r = 0.28f;
                clr.g = 0.48f;
                clr.b = 0.55f;
                break;
            case TileType.DeepWater:
                clr.r = 0.22f;
                clr.g = 0.32f;
                clr.b = 0.46f;
                break;
            case TileType.Swamp:
                clr.r = 0.12f;
                clr.g = 0.36f;
                clr.b = 0.24f;
                break;
            case TileType.SandyGrass:
                clr.r = 0.6f;
                clr.g = 0.54f;
                clr.b = 0.24f;
                break;
            case TileType.Sand:
                clr.r = 0.67f;
                clr.g = 0.56f;
                clr.b = 0.32f;
                break;
            case TileType.SnowyDirt:
                clr.r = 0.7f;
                clr.g = 0.625f;
                clr.b = 0.55f;
                break;
            case TileType.Snow:
                clr.r = 0.8f;
                clr.g = 0.8f;
                clr.b = 0.85f;
                break;
            case TileType.Wooden_Bridge_1:
            case TileType.Wooden_Bridge_2:
                clr.r = 0.5f;
                clr.g = 0.35f;
                clr.b = 0.1f;
                break;
            case TileType.Stone_Bridge_1:
            case TileType.Stone_Bridge_2:
                clr.r = 0.55f;
                clr.g = 0.5f;
                clr.b = 0.45f;
                break;
        }

        return clr;
    }

    /// <summary>
    /// When units is given, the other three lists must also be non-null, because their loops run
    /// without checks.
    /// </summary>
    public void Init(List<Unit> units = null, List<Building> buildings = null, List<Tilework> tileworks = null, List<Doodad> doodads = null)
    {

        camTransform = cameraPointer.GetComponent<RectTransform>();
        cameraCtrl = FindObjectOfType<CameraController>();

        // One texel per tile, addressed by the tile's X and Y.
        minimapTex = new Texture2D(World.me.width, World.me.height);
        minimapTex.wrapMode = TextureWrapMode.Clamp;
        minimap.texture = minimapTex;

        // Paints every tile first, then uploads once so the map is complete before the timed
        // uploads start.
        World.me.IterateTiles(delegate(Tile t) { UpdateMinimap(t); });
        minimapTex.Apply();

        mapSize = (World.me.width + World.me.height) / 14f;

        //Subscribe to world callbacks
        World.me.cbTileTypeChanged += UpdateMinimap;
        World.me.cbBuildingCreated += OnBuildingCreated;
        World.me.cbUnitCreated += OnUnitCreated;
        World.me.cbTileworkCreated += OnTileworkCreated;
        World.me.cbDoodadCreated += OnDoodadCreated;

        //Subscribe to fogmanager callbacks
        World.me.fogManager.cbOnTileHidden += UpdateMinimap;
        World.me.fogManager.cbOnTileRevealed += UpdateMinimap;
        World.me.fogManager.cbOnTileUnmasked += UpdateMinimap;

        //Subscribe to newsbox callbacks
        World.me.cbGenericNotification += OnRecieveNotification;


        //Update generated objects for minimap (mainly for new games)
        if(units != null)
        {
            // Runs the creation handlers for objects that existed before the subscriptions above,
            // so they get painted and tracked.
            for(int i = 0; i < units.Count; i++)
            {
                OnUnitCreated(units[i]);
            }
            for(int i = 0; i < buildings.Count;i++)
            {
                OnBuildingCreated(buildings[i]);
            }
            for (int i = 0; i < tileworks.Count; i++)
            {
                OnTileworkCreated(tileworks[i]);
            }
            for (int i = 0; i < doodads.Count; i++)
            {
                OnDoodadCreated(doodads[i]);
            }
        }
    }

    private void Update()
    {
        UpdateMinimapCamera();
        UpdateMinimapTexture();
    }

    private void UpdateMinimapTexture()
    {
        //Currently, this is set to a fixed interval
        interval -= Time.deltaTime;

        // Adding 1 instead of resetting keeps the average at one upload per second: at -0.02 the
        // next wait is 0.98.
        if (interval <= 0)
        {
            minimapTex.Apply();
            interval += 1f;
        }
    }

    void UpdateMinimap(Building b)
    {
        UpdateMinimap(b.tile);
        // Every collision tile is repainted too, so multi-tile buildings fill their whole
        // footprint.
        for (int i = 0; i < b.collision.Length; i++)
        {
            UpdateMinimap(b.collision[i]);
        }
    }

    void UpdateMinimap(Unit u, Tile lastTile)
    {
        UpdateMinimap(u.tile);
        // The previous tile is repainted as well, so the unit's old pixel reverts to whatever lies
        // beneath.
        UpdateMinimap(lastTile);
    }

    /// <summary>
    /// Masked tiles stay black except in edit mode. Unmasked tiles that are not currently revealed
    /// are darkened by gray. Only the CPU copy changes, and it shows after the next Apply.
    /// </summary>
    void UpdateMinimap(Tile t)
    {
        Color pixel = Color.black;
        if (!World.me.fogManager.IsMasked(t.X, t.Y) || World.isEditMode)
        {
            pixel = GetPixelColorForTile(t);
            if (!World.me.fogManager.IsRevealed(t.X, t.Y))
            {
                pixel *= Color.gray;
            }
        }
        minimapTex.SetPixel(t.X, t.Y, pixel);
    }

    void UpdateMinimap(Tile[] ts)
    {
        for (int i = 0; i < ts.Length; i++)
        {
            if (ts[i] != null)
                UpdateMinimap(ts[i]);
        }
    }

    /// <summary>
    /// The pointer's x is the camera x as a fraction of right.x, and its y maps -up.y..up.y onto
    /// 0..height, so camera y 0 lands mid-height.
    /// </summary>
    void UpdateMinimapCamera()
    {
        float zoom = Camera.main.orthographicSize;
        // The pointer grows with zoom: at zoom 10 and mapSize 14.29 it is about 49 by 30.6, and it
        // is capped at the clicker's size.
        camTransform.sizeDelta = new Vector3(
            Mathf.Min(70f * zoom / mapSize, minimapClicker.rect.width),
            Mathf.Min(43.75f * zoom / mapSize, minimapClicker.rect.height));

        if (isMouseOverMinimap)
        {
            // These are the ratios of the current screen to a 1366x768 reference layout, used to
            // bring screen pixels back into layout units.
            float m = Screen.width / 1366.0f, n = Screen.height / 768.0f;

            // Measures the cursor from the screen's bottom-left corner in layout units, as a
            // fraction of the rect size.
            Vector2 mousePositionInRect = new Vector2(
                Input.mousePosition.x / minimapClicker.rect.width / m, 
                Input.mousePosition.y / minimapClicker.rect.height / n);

            // Mathf.Lerp clamps t to 0..1, so a fraction beyond the rect snaps to the camera
            // bounds.
            Vector2 clickedPos = new Vector2(
                Mathf.Lerp(cameraCtrl.left.x, cameraCtrl.right.x, mousePositionInRect.x), 
                Mathf.Lerp(cameraCtrl.down.y, cameraCtrl.up.y, mousePositionInRect.y));

            // A position with no tile gives null and raises no event.
            Tile location = World.me.VectorToTile((Vector3)clickedPos);

            if (location != null)
            {
                if(Input.GetMouseButton(0))
                {
                    cbOnLeftClickMinimap?.Invoke(location);
                }
                else if (Input.GetMouseButtonDown(1))
                {
                    cbOnRightClickMinimap?.Invoke(location);
                }
            }
        }

        //update position
        cameraPointer.transform.localPosition = new Vector2(minimapClicker.sizeDelta.x * Camera.main.transform.position.x / cameraCtrl.right.x,
            minimapClicker.sizeDelta.y * (Camera.main.transform.position.y + cameraCtrl.up.y) / (cameraCtrl.up.y * 2));
    }

    public void MinimapToggle(bool toggle)
    {
        isMouseOverMinimap = toggle;
    }
    
    /// <summary>
    /// Hidden units are not painted now, but they are still subscribed so that later tile entries
    /// repaint them. Passing u.tile twice just repaints it.
    /// </summary>
    void OnUnitCreated(Unit u)
    {
        if (!u.IsHidden)
        {
            UpdateMinimap(u, u.tile);
        }

        u.cbOnEnterTile += UpdateMinimap;

        u.cbOnDeath += OnUnitDeath;
    }

    void OnUnitDeath(Unit u)
    {
        // Repaints only if the tile or the next tile is revealed. GetPixelColorForTile ignores
        // dead units, so the pixel falls through to whatever lies below.
        if(World.me.fogManager.IsRevealed(u.tile.X,u.tile.Y) || World.me.fogManager.IsRevealed(u.nextTile.X, u.nextTile.Y))
        {
            UpdateMinimap(u.tile);
        }

        u.cbOnEnterTile -= UpdateMinimap;

        u.cbOnDeath -= OnUnitDeath;
    }

    void OnBuildingCreated(Building b)
    {
        // An unfinished building is not drawn until its completion callback fires. The destroy
        // handler is hooked in both cases.
        if(b.complete)
        {
            OnBuildingComplete(b);
        }
        else
        {
            b.cbOnComplete += OnBuildingComplete;
        }

        b.cbOnDestroy += OnBuildingDestroy;
    }

    void OnBuildingComplete(Building b)
    {
        UpdateMinimap(b);

        // Unsubscribes after one run, so each completion paints once.
        b.cbOnComplete -= OnBuildingComplete;
    }

    void OnBuildingDestroy(Building b)
    {
        // An unfinished building was never drawn, so only its pending completion handler needs
        // removing.
        if(b.complete)
        {
            UpdateMinimap(b);
        }
        else
        {
            b.cbOnComplete -= OnBuildingComplete;
        }

        b.cbOnDestroy -= OnBuildingDestroy;
    }

    void OnTileworkCreated(Tilework tw)
    {
        // Same flow as buildings, but the tilework covers one tile only.
        if (tw.complete)
        {
            OnTileworkComplete(tw);
        }
        else
        {
            tw.cbOnComplete += OnTileworkComplete;
        }

        tw.cbOnDestroy += OnTileworkDestroy;
    }

    void OnTileworkComplete(Tilework tw)
    {
        UpdateMinimap(tw.tile);

        tw.cbOnComplete -= OnTileworkComplete;
    }

    void OnTileworkDestroy(Tilework tw)
    {
        if (tw.complete)
        {
            UpdateMinimap(tw.tile);
        }
        else
        {
            tw.cbOnComplete -= OnTileworkComplete;
        }

        tw.cbOnDestroy -= OnTileworkDestroy;
    }

    void OnDoodadCreated(Doodad d)
    {
        UpdateMinimap(d.tile);

        //trees go.. nowhere
        if (d.Type != "Tree" && d.collision != null)
        {
            for (int i = 0; i < d.collision.Length; i++)
            {
                UpdateMinimap(d.collision[i]);
            }
        }

        d.cbOnDestroyed += OnDoodadDestroy;
    }

    void OnDoodadDestroy(Doodad d)
    {
        // Mirrors OnDoodadCreated, so the same tiles are repainted on removal.
        UpdateMinimap(d.tile);

        //ditto
        if (d.Type != "Tree" && d.collision != null)
        {
            for (int i = 0; i < d.collision.Length; i++)
            {
                UpdateMinimap(d.collision[i]);
            }
        }
        d.cbOnDestroyed -= OnDoodadDestroy;
    }


    void OnRecieveNotification(string msg, Faction f, Tile t)
    {
        if (t != null)
        {
            // Uses the pointer's world-to-minimap mapping, scaled by m and n from layout units to
            // screen pixels.
            float m = Screen.width / 1366.0f, n = Screen.height / 768.0f;

            var ping = SimplePool.Spawn(pingPrefab, new Vector2(
                minimapClicker.sizeDelta.x * t.PosX / cameraCtrl.right.x * m,
                minimapClicker.sizeDelta.y * (t.PosY + cameraCtrl.up.y) / (cameraCtrl.up.y * 2) * n));
            if (f != null)
            {
                // The ping takes the faction's minimap color, or basePingClr when there is no
                // faction.
                ping.GetComponent<PingContainer>().SetColor(Faction.MinimapColors[f.color]);
            }
            else
            {
                ping.GetComponent<PingContainer>().SetColor(basePingClr);
            }

            // SetParent keeps the world position by default, so the ping stays where it spawned.
            ping.transform.SetParent(transform);
        }
    }
}
