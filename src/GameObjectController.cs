/*
 * Turns objects created in the simulation world into Unity GameObjects and keeps them in step.
 * Awake copies the shared assets into static fields, loads the sprite and animation stores, and
 * subscribes to world and fog callbacks, so World.me and its fogManager must exist before this
 * component wakes. Units, buildings and doodads get a child object whose graphics component takes
 * over from there. Effects, projectiles and unfinished plans are tracked in dictionaries here, and
 * each is removed and unsubscribed by the handler its own callback triggers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class GameObjectController : MonoBehaviour {
    /// <summary>
    /// Static copies are filled in Awake so code holding no reference to this component can reach
    /// the shared assets; they are null until Awake runs.
    /// </summary>
    public static Material _grayscaleMat;
    public static Material[] _teamColors;
    public static Sprite _thoughtBubbleHungry; // Icon overlay sprite for when a unit is starving
    public static Sprite _thoughtBubbleDying; // Icon overlay sprite for when a unit is starving and has no more starving time
    public static Sprite _thoughtBubbleHomeless; // Icon overlay sprite for when a unit has no home
    public static Sprite _thoughtBubbleHome;
    public static Sprite _thoughtBubbleWork;
    public static AudioMixerGroup _highPriMixerGroup;
    public static AudioMixerGroup _lowPriMixerGroup;

    // These reference a material that is used to desaturate sprites
    [SerializeField]
    private Material grayscaleMat;
    [SerializeField]
    private Material[] teamColors;
    [SerializeField]
    private Sprite thoughtBubbleHungry = null;
    [SerializeField]
    private Sprite thoughtBubbleDying = null;
    [SerializeField]
    private Sprite thoughtBubbleHomeless = null;
    [SerializeField]
    private Sprite thoughtBubbleHome = null;
    [SerializeField]
    private Sprite thoughtBubbleWork = null;
    [SerializeField]
    private AudioMixerGroup highPriMixerGroup = null;
    [SerializeField]
    private AudioMixerGroup lowPriMixerGroup = null;

    /// <summary>
    /// Holds an entry for each effect from OnEffectCreated until OnEffectDestroyed removes it.
    /// </summary>
    private Dictionary<Effect, GameObject> effectGraphics = new Dictionary<Effect, GameObject>();
    /// <summary>
    /// Only projectiles that pass the fog check in OnProjectileCreated get an entry, and
    /// OnProjectileHit removes it.
    /// </summary>
    private Dictionary<Projectile, GameObject> projectileGraphics = new Dictionary<Projectile, GameObject>();
    /// <summary>
    /// Holds ghost icons for unfinished buildings of factions sharing vision with the local
    /// faction, keyed so DestroyIcon can find them.
    /// </summary>
    private Dictionary<Building, SpriteRenderer> buildingIcons = new Dictionary<Building, SpriteRenderer>();
    private Dictionary<Tilework, SpriteRenderer> tileworkIcons = new Dictionary<Tilework, SpriteRenderer>();

    [SerializeField]
    private SpriteDatabase allSprites;
    [SerializeField]
    private SpriteDatabase unitAnimations = null;
    [SerializeField]
    private SpriteDatabase genericAnimations = null;
    [SerializeField]
    private SpriteDatabase cropAnimations = null;
    [SerializeField]
    private SpriteDatabase treeAnimations = null;

    [SerializeField]
    private GameObject iconPrefab;

    /// <summary>
    /// Alpha applied to plan icons, so a plan shows at about two thirds opacity.
    /// </summary>
    private const float iconTransparency = 0.67f;

    void Awake() {
        _teamColors = teamColors;
        _grayscaleMat = grayscaleMat;
        _thoughtBubbleHungry = thoughtBubbleHungry;
        _thoughtBubbleDying = thoughtBubbleDying;
        _thoughtBubbleHomeless = thoughtBubbleHomeless;
        _thoughtBubbleHome = thoughtBubbleHome;
        _thoughtBubbleWork = thoughtBubbleWork;
        _highPriMixerGroup = highPriMixerGroup;
        _lowPriMixerGroup = lowPriMixerGroup;
        // Once the stores hold the data, the database references are cleared; later lookups go
        // through SpriteStore and AnimationStore.
        SpriteStore.LoadSprites(allSprites);
        allSprites = null;
        AnimationStore.LoadAll(unitAnimations, genericAnimations, cropAnimations, treeAnimations);
        unitAnimations = null;
        genericAnimations = null;
        cropAnimations = null;
        treeAnimations = null;

        World.me.fogManager.cbOnTileUnmasked += OnTileUnmasked;
        World.me.fogManager.cbOnTileRevealed += OnTileRevealed;
        World.me.fogManager.cbOnTileHidden += OnTileHidden;
        World.me.cbUnitCreated += OnUnitCreated;
        World.me.cbBuildingCreated += OnBuildingCreated;
        World.me.cbDoodadCreated += OnDoodadCreated;
        World.me.cbEffectCreated += OnEffectCreated;
        World.me.cbProjectileCreated += OnProjectileCreated;
        // Building creation has two handlers: OnBuildingCreated builds the graphics and the
        // Building overload of OnPlanCreated adds a plan icon. The overload is chosen by the
        // event's parameter type.
        World.me.cbBuildingCreated += OnPlanCreated;
        World.me.cbTileworkCreated += OnPlanCreated;
    }

    void OnDestroy() {
        _teamColors = null;
        _grayscaleMat = null;
        _thoughtBubbleHungry = null;
        _thoughtBubbleDying = null;
        _thoughtBubbleHomeless = null;
        _thoughtBubbleWork = null;
        _highPriMixerGroup = null;
        _lowPriMixerGroup = null;
    }

    /// <summary>
    /// The three fog handlers only set an animation name on the tile's building and doodad; a tile
    /// with neither is left alone.
    /// </summary>
    void OnTileUnmasked(Tile t)
    {
        if (t.building != null)
        {
            t.building.Animation = "Unmask";
        }

        if (t.doodad != null)
        {
            t.doodad.Animation = "Unmask";
        }
    }

    void OnTileRevealed(Tile t)
    {
        if (t.building != null)
        {
            t.building.Animation = "Reveal";
        }

        if (t.doodad != null)
        {
            t.doodad.Animation = "Reveal";
        }
    }

    void OnTileHidden(Tile t)
    {
        if (t.building != null)
        {
            t.building.Animation = "Hide";
        }

        if (t.doodad != null)
        {
            t.doodad.Animation = "Hide";
        }
    }

    void OnUnitCreated(Unit u)
    {
        GameObject unitGO = new GameObject();
        // Passing true keeps the world position while the object is parented under this
        // controller.
        unitGO.transform.SetParent(this.transform, true);
        UnitGraphics graphics = unitGO.AddComponent<UnitGraphics>();
        graphics.Register(u);
        // Called once right after Register with the unit's current direction and timer, so the
        // unit has its first animation state at creation.
        graphics.UpdateAnimation(u, u.Direction, u.timer, "");
    }

    void OnBuildingCreated(Building b)
    {
        GameObject buildingGo = new GameObject();
        buildingGo.transform.SetParent(this.transform, true);
        buildingGo.AddComponent<BuildingGraphics>().Register(b);
    }

    void OnDoodadCreated(Doodad d)
    {
        // Outside edit mode, path blockers get no GameObject at all.
        if (false == World.isEditMode && d.Type == "PathBlocker") {
            return;
        }

        // Names the object from id and type, for example id 12 and type "Rock" give "12_Rock".
        GameObject doodadGo = new GameObject(string.Format("{0}_{1}", d.Id, d.Type));
        doodadGo.transform.SetParent(this.transform, true);
        doodadGo.AddComponent<DoodadGraphics>().register(d);
    }

    void OnEffectCreated(Effect effect)
    {
        // The behavior string serves as the object name and as the key for both the animation
        // lookup and the static sprite fallback.
        string type = effect.behavior;
        GameObject effectGo = new GameObject(type);
        effectGo.transform.SetParent(transform);
        effectGo.transform.position = new Vector3(effect.tile.PosX, effect.tile.PosY);

        SpriteRenderer renderer = effectGo.AddComponent<SpriteRenderer>();
        renderer.sortingLayerName = "Detail";
        renderer.spriteSortPoint = SpriteSortPoint.Pivot;

        SpriteAnimator.Animation[] animations;
        if (AnimationStore.tryGetAnimation(type, out animations)) {
            SpriteAnimator animator = effectGo.AddComponent<SpriteAnimator>();
            animator.animations = animations;
            
            // Looping defaults to true when the store has no setting for this type.
            bool loop = AnimationStore.IsLooping(type, true);
            animator.Play("default", loop);

            // Only the first animation's triggers are checked. The loop stops at the first
            // "PlaySound", so an effect gets at most one AudioSource.
            if (animations[0].triggers != null) {
                ObjectGraphics graphics = effectGo.AddComponent<ObjectGraphics>();
                graphics.spriteAnimator = animator;
                    
                for (int j = 0; j < animations[0].triggers.Length; j++) {
                    if (animations[0].triggers[j].name == "PlaySound") {
                        graphics.audioSource = effectGo.AddComponent<AudioSource>();
                        graphics.audioSource.outputAudioMixerGroup = _lowPriMixerGroup;
                        SoundController.AudioSettings(graphics.audioSource); // Has to be after outputAudioMixerGroup = mixerGroup
                        break;
                    }
                }
            }
        } else {
            // this is a static image
            Sprite sprite;
            if (SpriteStore.tryGetSprite(type, out sprite)) {
                renderer.sprite = sprite;
            } else {
                // With no sprite found, the object is still registered and destroyed later, just
                // with an empty renderer.
                Debug.LogWarning(type + " is an invalid effect sprite.");
            }
        }

        // Dictionary.Add throws if the same effect is reported as created twice.
        effectGraphics.Add(effect, effectGo);
        effect.cbOnDestroyed += OnEffectDestroyed;
    }

    void OnEffectDestroyed(Effect effect) {
        // The indexer throws KeyNotFoundException for an effect that was never registered here.
        GameObject effectGo = effectGraphics[effect];
        effectGraphics.Remove(effect);
        Destroy(effectGo);
        effect.cbOnDestroyed -= OnEffectDestroyed;
    }

    void OnProjectileCreated(Projectile p) {
        // Checks to see if the players team has revealed the tile to justify the projectile being created
        Tile startingTile = World.me.VectorToTile(p.v1);
        // A projectile is skipped only when neither its target tile nor its starting tile is
        // revealed. Skipped projectiles get no entry and no subscriptions, so their tick and hit
        // events never reach this controller.
        if (false == World.me.fogManager.IsRevealed(p.target.X, p.target.Y) && false == World.me.fogManager.IsRevealed(startingTile.X, startingTile.Y))
        {
            return;
        }

        GameObject projectileGo = new GameObject(p.sprite);
        // Angle of the flight vector from v1 to v2 in degrees, minus 90, so a sprite drawn
        // pointing up faces along the path; a shot straight to the right gives 0 - 90 = -90.
        projectileGo.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(p.v2.y - p.v1.y, p.v2.x - p.v1.x) * 180 / Mathf.PI - 90);
        projectileGo.transform.SetParent(transform);

        if (p.straightPath) {
            projectileGo.transform.position = new Vector3(p.X, p.Y);
        } else {
            projectileGo.transform.position = Geometry.CurvedPath(p);
        }

        SpriteRenderer renderer = projectileGo.AddComponent<SpriteRenderer>();

        // Fire arrows use the sprite name with a "Fire" prefix, for example "Arrow" becomes
        // "FireArrow".
        renderer.sprite = p.fireArrow ? SpriteStore.getSprite("Fire" + p.sprite) : SpriteStore.getSprite(p.sprite);
        renderer.sortingLayerName = "Detail";
        renderer.sortingOrder = 1;

        p.cbOnTick += OnProjectileTick;
        p.requestProjectileHit += OnProjectileHit;

        projectileGraphics.Add(p, projectileGo);
    }

    void OnProjectileTick(Projectile p, int tickCount) {
        // At local speed 2 or more, even ticks are skipped, halving position updates; tick 4 is
        // skipped and tick 5 applied.
        if (World.me.localSpeed >= 2.0f && tickCount % 2 == 0){
            return;
        }

        if (p.straightPath) {
            projectileGraphics[p].transform.position = new Vector3(p.X, p.Y);
        } else {
            projectileGraphics[p].transform.position = Geometry.CurvedPath(p);
        }
    }

    void OnProjectileHit(Projectile p) {
        // The object name is the projectile's sprite name set at creation. Only "Arrow" and "Bolt"
        // play a random clip from the "Arrow" action sounds.
        if (projectileGraphics[p].name == "Arrow" || projectileGraphics[p].name == "Bolt") {
            AudioSource audioSource = projectileGraphics[p].AddComponent<AudioSource>();
            audioSource.outputAudioMixerGroup = _lowPriMixerGroup;
            SoundController.AudioSettings(audioSource);
            AudioClip clip = SoundStore.actions["Arrow"][Random.Range(0, SoundStore.actions["Arrow"].Length)];
            audioSource.PlayOneShot(clip);
        }

        // Destruction is delayed one second so the hit sound can play, while the entry and
        // callbacks are removed at once.
        Destroy(projectileGraphics[p], 1f);
        p.cbOnTick -= OnProjectileTick;
        p.requestProjectileHit -= OnProjectileHit;
        projectileGraphics.Remove(p);
    }

    void OnPlanCreated(Building b) {
        // No icon is made for finished buildings or for factions that don't share vision with the
        // local faction.
        if (false == b.Faction.SharesVisionWith(Faction.LocalFaction) || b.complete) {
            return;
        }

        GameObject iconGo = Instantiate<GameObject>(iconPrefab, this.transform);
        iconGo.transform.position = new Vector3(b.tile.PosX, b.tile.PosY);
        // A rotated building's icon is mirrored by negating its x scale.
        if (b.rotated) {
            iconGo.transform.localScale = new Vector3(-iconGo.transform.localScale.x, iconGo.transform.localScale.y, iconGo.transform.localScale.z);
        }

        SpriteRenderer renderer = iconGo.GetComponent<SpriteRenderer>();
        renderer.sprite = SpriteStore.getIcon(Prototypes.buildingPrototypes[b.Type].icon);
        renderer.color = new Color(1, 1, 1, iconTransparency);

        buildingIcons.Add(b, renderer);
        // The first progress update, destruction or completion removes the icon and unsubscribes
        // all three callbacks, so no later call looks up the removed key.
        b.cbOnProgressUpdate += DestroyIcon;
        b.cbOnDestroy += DestroyIcon;
        b.cbOnComplete += DestroyIcon;
    }

    void DestroyIcon(Building b) {
        Destroy(buildingIcons[b].gameObject);
        buildingIcons.Remove(b);

        b.cbOnProgressUpdate -= DestroyIcon;
        b.cbOnDestroy -= DestroyIcon;
        b.cbOnComplete -= DestroyIcon;
    }

    /// <summary>
    /// Same flow as the building overload, but tilework has no progress callback, so its icon stays
    /// until it is destroyed or completed.
    /// </summary>
    void OnPlanCreated(Tilework tw) {
        if (false == tw.Faction.SharesVisionWith(Faction.LocalFaction) || tw.complete) {
            return;
        }

        GameObject iconGo = Instantiate<GameObject>(iconPrefab, this.transform);
        iconGo.transform.position = new Vector3(tw.tile.PosX, tw.tile.PosY);
        // Scale is reset to one, so tilework icons are never mirrored.
        iconGo.transform.localScale = Vector3.one;

        SpriteRenderer renderer = iconGo.GetComponent<SpriteRenderer>();
        // Tilework icons are looked up by the prototype's sprite field, where building icons use
        // the prototype's icon field.
        renderer.sprite = SpriteStore.getIcon(Prototypes.tileworkPrototypes[tw.Type].sprite);
        renderer.color = new Color(1, 1, 1, iconTransparency);

        tileworkIcons.Add(tw, renderer);
        tw.cbOnDestroy += DestroyIcon;
        tw.cbOnComplete += DestroyIcon;
    }

    /// <summary>
    /// Removes the icon and both subscriptions, so a second completion or destruction event never
    /// reaches the dictionary.
    /// </summary>
    void DestroyIcon(Tilework tw) {
        Destroy(tileworkIcons[tw].gameObject);
        tileworkIcons.Remove(tw);

        tw.cbOnDestroy -= DestroyIcon;
        tw.cbOnComplete -= DestroyIcon;
    }
}
