/*
 * Keeps a building's on-screen look in step with its model. Register creates the sprite renderer
 * and an optional animator, then subscribes to the building's message, faction, progress,
 * completion and destroy callbacks; Unregister removes those subscriptions again and destroys the
 * object. When the building is complete, OnCompleted chooses the final sprite or idle animation
 * and adds an audio source if the building has sounds. It also builds child objects for ware
 * piles, animals, mill sails or recruits, and the animated ones are kept in animatedSprites. Fog
 * messages hide, darken or light the main renderer and those children, and tell inhabitants or
 * garrison units to recheck their own visibility. Damage and fire severity add and remove smoke
 * and fire children per footprint tile, tracked in the smokes and fires lists.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Draws one Building. Register must run before any other handler, because spriteRenderer and the
/// callbacks are only set up there.
/// </summary>
public class BuildingGraphics : ObjectGraphics {

    /// <summary>
    /// Each smoke or fire child is paired with the tile it was spawned on, so IsTaken can keep each
    /// list to at most one effect per tile.
    /// </summary>
    List<Effect> smokes = new List<Effect>();
    List<Effect> fires = new List<Effect>();
    /// <summary>
    /// Created in OnCompleted for animal buildings, the grain mill and unit trainers, and null for
    /// every other building. That is why most loops over it check for null first.
    /// </summary>
    public SpriteAnimator[] animatedSprites;
    /// <summary>
    /// Holds the exact delegate added to World.me.cbUpdate, so Unregister can remove that same
    /// instance; a new lambda there would not match it.
    /// </summary>
    System.Action<float> cbAnimalSounds;
    /// <summary>
    /// Set on the first door hit and cleared only when the door is back to full hp. The smash sound
    /// and attack notification therefore play once per round of damage, not on every hit.
    /// </summary>
    bool playedEffect;
    /// <summary>
    /// Seconds left until AnimalSounds next rolls for a sound, so the first roll comes 15 seconds
    /// after the update callback starts.
    /// </summary>
    float timeUntilNextSound = 15;
    public void Register(Building me) {//kinda initializer
        gameObject.transform.position = new Vector3(me.tile.PosX, me.tile.PosY, 0);
        gameObject.transform.SetParent(transform, true);
        SpriteRenderer sr = gameObject.AddComponent<SpriteRenderer>();
        sr.sortingLayerName = "Detail";
        spriteRenderer = sr;
        // The animation set is looked up by the plain sprite name, before "-mirror" is added.
        // UpdateAnimation and UpdateSprite later ask this same set for "-mirror" clip names.
        string sprite = Prototypes.buildingPrototypes[me.Type].sprite;

        SpriteAnimator.Animation[] anims;
        if (AnimationStore.tryGetAnimation(sprite, out anims)) {
            spriteAnimator = gameObject.AddComponent<SpriteAnimator>();
            spriteAnimator.animations = anims;
            // The animator stays off until UpdateAnimation or UpdateSprite plays a clip.
            spriteAnimator.enabled = false;
        }

        if (me.rotated) {
            // The mirrored name is only used in the object name at the end of this method.
            sprite += "-mirror";
        }
        // Applies the team-colour material at once; OnFactionChanged does not read the previous
        // faction, so null is passed.
        OnFactionChanged(me, null);

        me.cbSendGraphicsMessage += RecieveMessage;
        me.cbOnFactionChange += OnFactionChanged;
        // A building that is already complete, as after loading, gets its completion visuals now.
        // Housing also keeps redrawing on each progress event.
        if (me.complete) {
            OnCompleted(me);
            if(me.IsHousing()) {
                me.cbOnProgressUpdate += UpdateSprite;//when to show smoke and steam and how much smoke and steam to show
            }
        } else {
            // Unfinished buildings redraw their stage on each progress event until OnCompleted;
            // OnCompleted then drops that handler for anything that is not housing.
            me.cbOnComplete += OnCompleted;
            me.cbOnProgressUpdate += OnProgressUpdate;
            
        }
        
        UIController.cbToggleTransparency += ToggleTransparency;

        me.cbOnDestroy += Unregister;
        // When a save is loaded, an unfinished building draws its current stage right away instead
        // of waiting for the next progress event.
        if(World.save != null && !me.complete) {
            OnProgressUpdate(me);
        }
        // The name is "Id Type sprite". PlaySound splits it on spaces and uses element 1, the
        // Type, as its sound key, so this order must be kept.
        name = string.Format("{0} {1} {2}", me.Id, me.Type, sprite);
    }
    /// <summary>
    /// Undoes each subscription made in Register and OnCompleted. The conditions here match those
    /// under which each handler was added.
    /// </summary>
    void Unregister(Building me) {
        // Only animal buildings created cbAnimalSounds and hooked it to the world update.
        if (me.GetMaxAmountOfAnimals() > 0) {
            World.me.cbUpdate -= cbAnimalSounds;
            cbAnimalSounds = null;
        }
        // Index -1 plays a random Building-Die clip. It returns silently when there is no enabled
        // audio source.
        PlaySound(-1);
        WareGraphics warePile;
        // A ware pile only exists on complete buildings that pass ShowsWareGraphics; storehouses
        // instead redraw their whole sprite on ware changes.
        if (me.complete && ShowsWareGraphics(me) && TryGetComponent(out warePile)) {
            me.cbOnWaresChange -= warePile.UpdateGraphics;
        }else if(me.classification == BuildingClass.Storehouse) {
            me.cbOnWaresChange -= UpdateSprite;
        }
        // Unity runs Destroy at the end of the frame, so the unsubscriptions below still run on
        // this live instance.
        Destroy(gameObject);
        me.cbSendGraphicsMessage -= RecieveMessage;
        me.cbOnFactionChange -= OnFactionChanged;
        me.cbOnProgressUpdate -= OnProgressUpdate;
        me.cbOnComplete -= OnCompleted;
        me.cbOnStateChange -= OnDamaged;
        if(me.classification == BuildingClass.Gate) {
            me.cbOnStateChange -= OnStateChange;
        }
        if(me.IsHousing()) {
            me.cbOnProgressUpdate -= UpdateSprite;
        }
        
        UnitTrainer ut;
        // The recruit handlers were only added when a complete building had a UnitTrainer.
        if(me.complete && me.TryGetComponent(out ut)) {
            ut.cbOnUnitEnqueue -= UpdateRecruits;
            ut.cbOnUnitTrained -= UpdateRecruits;
            ut.cbOnTrainingCancelled -= UpdateRecruits;
        }

        Garrison g;
        if(me.TryGetComponent(out g)) {
            g.cbDoorDamaged -= UpdateSprite;
        }

        UIController.cbToggleTransparency -= ToggleTransparency;

        me.cbOnDestroy -= Unregister;
    }
    /// <summary>
    /// Drops the array and list references once the base cleanup has run.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy();
        animatedSprites = null;
        smokes = null;
        fires = null;
    }
    /// <summary>
    /// Handles string messages from the building. Any value other than the four fixed ones is taken
    /// as an animation name, with "" meaning stop. That case is ignored when the building has no
    /// animator.
    /// </summary>
    void RecieveMessage(Building me, string value) {
        if(value == "ResetPosition") {
            transform.position = new Vector3(me.tile.PosX, me.tile.PosY);
        }else if(value == "Unmask") {
            OnUnmasked(me);
        }else if(value == "Reveal") {
            OnRevealed(me);
        }else if(value == "Hide") {
            OnHidden(me);
        } else if (spriteAnimator != null) {
            UpdateAnimation(me, value);
        }
    }
    void UpdateAnimation(Building me, string newAnim) {
        string sprite = Prototypes.buildingPrototypes[me.Type].sprite;
        // An empty name stops animating and shows the static sprite. The grain mill also stops the
        // looping audio that OnCompleted gave it.
        if(newAnim == "") {
            spriteAnimator.enabled = false;
            UpdateSprite(me, sprite);
            if(sprite == "GrainMill") {
                GetComponent<AudioSource>().Stop();
            }
            return;
        }

        spriteAnimator.enabled = true;
        // Rotated buildings ask for the "-mirror" clip; if that clip is missing, the static sprite
        // is shown instead.
        SpriteAnimator.Animation _newAnim = spriteAnimator.GetAnimation(me.rotated ? newAnim + "-mirror" : newAnim);
        if(_newAnim == null) {
            spriteAnimator.enabled = false;
            UpdateSprite(me, sprite);
        } else {
            // Keeps the current frame index when switching clips so the motion carries on, limited
            // to the new clip's length. For example, frame 7 going into a 5-frame clip starts at
            // frame 4.
            spriteAnimator.Play(_newAnim.name, true, Mathf.Min(spriteAnimator.currentFrame, _newAnim.frames.Length - 1));
        }

        // The mill sound starts for any non-empty name, even when no clip was found.
        if(sprite == "GrainMill") {
            GetComponent<AudioSource>().Play();
        }
    }
    /// <summary>
    /// Acts only when DetermineVisibility turned the renderer off for fog. It turns the main, child
    /// and animated renderers back on, then has the occupants recheck their own visibility.
    /// </summary>
    void OnUnmasked(Building me) {
        if (!spriteRenderer.enabled) {
            spriteRenderer.enabled = true;
            for (int x = 0; x < transform.childCount; x++) {//childs like smoke
                // Assumes every child has a SpriteRenderer, which holds for the smoke, fire, ware,
                // animal, sail and recruit children made in this class.
                transform.GetChild(x).GetComponent<SpriteRenderer>().enabled = true;
            }
            if (animatedSprites != null) {
                for (int x = 0; x < animatedSprites.Length; x++) {
                    animatedSprites[x].enabled = true;
                    animatedSprites[x].GetComponent<SpriteRenderer>().enabled = true;
                }
            }
            // Buildings with an inhabitant type notify their inhabitants; otherwise garrison slots
            // are notified, and empty slots are null, hence the ?. operator.
            if(me.inhabitantType != null) {
                me.IterateInhabitants(u => {
                    u.SendGraphicsMessage("DetermineVisibility");
                });
            } else {
                Garrison g;
                if(me.TryGetComponent(out g)) {
                    g.IterateMelee((u, i) => {
                        u?.SendGraphicsMessage("DetermineVisibility");
                    });
                    g.IterateRanged((u, i) => {
                        u?.SendGraphicsMessage("DetermineVisibility");
                    });
                }
            }
            // Once unmasked but not yet revealed, the building is drawn darkened through OnHidden.
            if (!World.me.fogManager.IsBuildingRevealed(me)) {
                OnHidden(me);
            }
        }
    }
    /// <summary>
    /// Undarkens the main and animated materials. Ware, smoke and fire children are not changed
    /// here.
    /// </summary>
    void OnRevealed(Building me) {
        Misc.DarkenMaterial(spriteRenderer.material, false);
        if (animatedSprites != null) {
            for (int x = 0; x < animatedSprites.Length; x++) {
                Misc.DarkenMaterial(animatedSprites[x].GetComponent<SpriteRenderer>().material, false);
            }
        }
        if (me.inhabitantType != null) {
            me.IterateInhabitants(u => {
                u.SendGraphicsMessage("DetermineVisibility");
            });
        } else {
            Garrison g;
            if (me.TryGetComponent(out g)) {
                g.IterateMelee((u, i) => {
                    u?.SendGraphicsMessage("DetermineVisibility");
                });
                g.IterateRanged((u, i) => {
                    u?.SendGraphicsMessage("DetermineVisibility");
                });
            }
        }
    }
    /// <summary>
    /// Darkens only while the fog manager still says not revealed, so a late Hide after a reveal
    /// does nothing. Unlike the other fog handlers, garrison units are not notified here.
    /// </summary>
    void OnHidden(Building me) {
        if (!World.me.fogManager.IsBuildingRevealed(me)) {
            Misc.DarkenMaterial(spriteRenderer.material, true);
            if (animatedSprites != null) {
                for(int x = 0; x < animatedSprites.Length; x++) {
                    Misc.DarkenMaterial(animatedSprites[x].GetComponent<SpriteRenderer>().material, true);
                }
            }
            if (me.inhabitantType != null) {
                me.IterateInhabitants(u => {
                    u.SendGraphicsMessage("DetermineVisibility");
                });
            }
        }
    }
    /// <summary>
    /// Called on each progress event during construction: it rechecks fog and then draws the
    /// current build stage.
    /// </summary>
    void OnProgressUpdate(Building me) {
        DetermineVisibility(me);
        UpdateSprite(me, Prototypes.buildingPrototypes[me.Type].sprite);
    }
    public override void PlaySound(int i) {//hit is 0 and dying is -1 or something like that
        // Returns with no sound if the sound store is not loaded or the audio source is missing or
        // off.
        if (SoundStore.actions == null || audioSource == null || !audioSource.enabled) {
            return;
        }
        if(i == -1) {
            AudioClip[] hit2 = SoundStore.actions["Building-Die"];
            audioSource.PlayOneShot(hit2[Random.Range(0, hit2.Length)]);
        } else if (SoundStore.actions.TryGetValue(gameObject.name.Split(' ')[1], out AudioClip[] hit)) {
            audioSource.PlayOneShot(hit[i]);
        }
    }

    /// <summary>
    /// Ware-change handler used for storehouses; it ignores the ware and redraws the whole sprite.
    /// </summary>
    void UpdateSprite(Building me, Ware w) {
        UpdateSprite(me, Prototypes.buildingPrototypes[me.Type].sprite);
    }

    /// <summary>
    /// Progress handler. Housing stays subscribed, while other buildings unsubscribe after the
    /// first call.
    /// </summary>
    void UpdateSprite(Building me) {
        UpdateSprite(me, Prototypes.buildingPrototypes[me.Type].sprite);
        if(!me.IsHousing()) {
            me.cbOnProgressUpdate -= UpdateSprite;
        }
    }
    /// <summary>
    /// Draws a garrisoned building by door state: hp 0 gives suffix "_6" and clip Idle2, any damage
    /// gives "_5" and Idle1, and full hp gives "_4" and Idle. For example, a rotated building with
    /// a damaged door tries clip "Idle1-mirror" and sprite "Name-mirror_5".
    /// </summary>
    void UpdateSprite(Building me, Garrison tower) {
        string buildStage = me.GetBuildStage();
        string anim = "";
        string sprite = Prototypes.buildingPrototypes[me.Type].sprite;
        if (me.rotated) {
            sprite += "-mirror";
        }
        if (tower.currDoorHp == 0) {
            anim = "Idle2";
            sprite += "_6";
        } else if(tower.currDoorHp < tower.maxDoorHp) {
            anim = "Idle1";
            sprite += "_5";
            if(!playedEffect) {
                playedEffect = true;
                audioSource.PlayOneShot(SoundStore.allSfx["door-smash"]);
                if(me.Faction == Faction.LocalFaction) {
                    // Works out the world rectangle the camera shows, and notifies the local
                    // player only when the building centre lies outside it, that is, off screen.
                    Vector3 screenMin = Camera.main.ScreenToWorldPoint(Vector3.zero);
                    Vector3 screenMax = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height));
                    float x = me.center.PosX, y = me.center.PosY;
                    if(x < screenMin.x || y < screenMin.y || x > screenMax.x || y > screenMax.y) {
                        World.me.SendGenericNotification(TextTable.getValue("AttackNotification"), null, me.center);
                    }
                }
            }
        } else {
            anim = "Idle";
            sprite += "_4";
            playedEffect = false;
        }
        if (me.rotated) {
            anim += "-mirror";
        }
        // Uses the static sprite when there is no animator or no matching clip.
        if (spriteAnimator == null || spriteAnimator.GetAnimation(anim) == null) {
            spriteRenderer.sprite = SpriteStore.getSprite(sprite);
        } else {
            spriteAnimator.Play(anim, true, 0);
        }
    }
    /// <summary>
    /// Tries the options in order: clear the sprite when there is no build stage, then the idle
    /// clip when complete, then a mirrored stage sprite, then the plain stage sprite flipped by
    /// scale, and finally a warning in debug builds. For example, rotated "X" at stage "2" tries
    /// "X-mirror_2", then "X-mirror" if complete, then "X_2", then "X" if complete.
    /// </summary>
    void UpdateSprite(Building me, string sprite) {
        string buildStage = me.GetBuildStage();
        if(buildStage == null) {
            spriteRenderer.sprite = null;
            return;
        }
        // Complete buildings use the Idle clip whenever their animation set has one, and skip the
        // static sprites below.
        if (me.complete && !me.rotated) {
            if (spriteAnimator?.GetAnimation("Idle") != null) {
                spriteAnimator.Play("Idle", true, 0);
                return;
            }
        }
        if (me.complete && me.rotated) {
            if (spriteAnimator?.GetAnimation("Idle-mirror") != null) {
                spriteAnimator.Play("Idle-mirror", true, 0);
                return;
            }
        }
        if (me.rotated) {//find the correct stage for the sprite AND mirrored. If no mirrored update normally
            if (SpriteStore.tryGetSprite(sprite + "-mirror_" + buildStage, out Sprite s) || (me.complete && SpriteStore.tryGetSprite(sprite + "-mirror", out s))) {
                spriteRenderer.sprite = s;
                return;
            }
        }//find the correct stage for the sprite
        if (SpriteStore.tryGetSprite(sprite + "_" + buildStage, out Sprite _s) || (me.complete && SpriteStore.tryGetSprite(sprite, out _s))) {
            spriteRenderer.sprite = _s;
            if (me.rotated) {//mirror normal building sprite manually
                Debug.LogWarning(sprite + " has no mirrored sprite");
                // Flips the building by negative x scale. OnCompleted checks localScale.x > 0
                // before flipping a child, so the child is not flipped twice.
                transform.localScale = new Vector3(-1, 1, 1);
                if (me.complete) {
                    spriteAnimator?.Play("Idle", true, 0);//in case of the mill that has a localscale
                }
            }
        } else if (Debug.isDebugBuild){
            Debug.LogWarning(sprite + " (stage " + buildStage + ") is missing a sprite");
        }
    }
    /// <summary>
    /// A masked building hides its renderer, and one that is unmasked but not revealed is darkened
    /// and its recruits are refreshed. Animated children copy the main renderer's enabled state.
    /// When neither case holds, nothing is undone here; OnUnmasked and OnRevealed do that.
    /// </summary>
    void DetermineVisibility(Building me) {
        //only allow white to not have darkness
        if (World.me.fogManager.IsBuildingMasked(me)) {
            spriteRenderer.enabled = false;
            //hard to say if i should keep this spot. First frame where spriteRenderer will still work but when it's 0 the animated sprites won't even consider visibility
            //last frame when it's completely visible. It may set the animations to visible in a frame before they should.
            //in the end this sets it a frame too early. On the plus side it is the only way to disable it at the right frame
            //i don't know if the order of unbuilt renderer sprites and animated sprites matters here.
            //if i put it higher nothing would break only not being disabled properly
        } else if (!World.me.fogManager.IsBuildingRevealed(me)) {
            Misc.DarkenMaterial(spriteRenderer.material, true);
            // UpdateRecruits hides the recruit children while the building is not revealed.
            if (me.complete && me.HasComponent<UnitTrainer>()) {
                UpdateRecruits(me);
            }
        }
        if (animatedSprites != null) {
            for (int x = 0; x < animatedSprites.Length; x++) {
                animatedSprites[x].spriteRenderer.enabled = spriteRenderer.enabled;
            }
        }
    }
    /// <summary>
    /// Reports whether the building needs an audio source: it keeps animals, has a garrison (for
    /// the door smash), or any of its animations has a PlaySound trigger. The lookup here uses the
    /// building Type, not the prototype sprite name used in Register.
    /// </summary>
    bool HasSounds(Building b) {
        if(b.GetMaxAmountOfAnimals() > 0) {
            return true;
        }
        if (b.HasComponent<Garrison>()) {
            return true;
        }
        if (AnimationStore.tryGetAnimation(b.Type, out SpriteAnimator.Animation[] anims)) {
            for(int x = 0; x < anims.Length; x++) {
                if(anims[x].triggers != null) {
                    for(int y = 0; y < anims[x].triggers.Length; y++) {
                        if(anims[x].triggers[y].name == "PlaySound") {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// OnCompleted uses this to add the ware pile and Unregister uses it to find the pile's
    /// handler, so both calls must get the same answer.
    /// </summary>
    bool ShowsWareGraphics(Building me) {
        // Relies on the enum order: only classes after Storehouse can show wares.
        return (me.classification > BuildingClass.Storehouse && !me.IsHousing() && me.classification != BuildingClass.Mine && !me.IsCultural() && me.classification != BuildingClass.Decoration);
        //housing does it in UpdateSprite
    }
    /// <summary>
    /// Runs once when the building finishes, or from Register when it is already complete.
    /// </summary>
    void OnCompleted(Building me) {
        string sprite = Prototypes.buildingPrototypes[me.Type].sprite;
        // Garrisoned buildings show their door state and redraw whenever the door is damaged.
        if (me.TryGetComponent(out Garrison g)) {
            g.cbDoorDamaged += UpdateSprite;
            UpdateSprite(me, g);
        } else {
            UpdateSprite(me, sprite);
        }
        // Buildings without collision tiles sort by pivot instead of the default sort point.
        if(me.collision.Length == 0) {
            spriteRenderer.spriteSortPoint = SpriteSortPoint.Pivot;
        }
        if (HasSounds(me)) {
            // Sound effects go through the low-priority mixer group.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.outputAudioMixerGroup = GameObjectController._lowPriMixerGroup;
            SoundController.AudioSettings(audioSource);
        }
        //adding wares aka desks and ingredients
        if(me.complete && me.GetWareTypesCount() > 0 && ShowsWareGraphics(me)) {
            // Creates one "Ware" child for each ware kind that passes the filters below, and
            // records those wares in warePile.wares in the same order.
            WareGraphics warePile = gameObject.AddComponent<WareGraphics>();
            List<Ware> wares = new List<Ware>();
            me.IterateOverWares((w, info) => {
                if (me.classification == BuildingClass.AnimalFarm && w != Ware.Grain && w != Ware.Water) { //aka sowshed shouldn't get any hide/meat/wool graphics
                    return;
                }
                // Relies on the Ware enum order: only wares up to Water, plus grapes and
                // apples, get a pile graphic.
                if (w <= Ware.Water || w == Ware.Grapes || w == Ware.Apples) { //stuff that we need
                    GameObject obj = new GameObject("Ware");
                    obj.transform.SetParent(gameObject.transform, false);
                    // Flips the child only if the parent was not already flipped by scale in
                    // UpdateSprite; otherwise the child takes on the flip from its parent.
                    if (me.rotated && transform.localScale.x > 0) {
                        obj.transform.localScale = new Vector3(-1, 1, 1);
                    }
                    SpriteRenderer temp = obj.AddComponent<SpriteRenderer>();
                    temp.sortingLayerName = "Detail";
                    // Starts with the same visibility as the building.
                    temp.enabled = spriteRenderer.enabled;

                    //set this on a per building basis like for fleshworks
                    temp.sortingOrder = (w == Ware.Sausages && sprite == "Butchery") || (w == Ware.Timber && sprite == "FurnitureMaker") || (w == Ware.Grain && sprite == "SheepFarm") || (w == Ware.Grain && sprite == "Stables") || (w == Ware.Hides && sprite == "PaperMill") ? 1 : 0;
                    wares.Add(w);
                }
            });
            // Wares that get no pile graphic have no entry in this array.
            warePile.wares = wares.ToArray();
            me.cbOnWaresChange += warePile.UpdateGraphics;
        }
        // Only one of these applies, checked in order: storehouse, animal building, grain mill,
        // then unit trainer.
        if (me.classification == BuildingClass.Storehouse) {
            me.cbOnWaresChange += UpdateSprite;
        } else if (me.GetMaxAmountOfAnimals() > 0) {
            cbAnimalSounds = deltaTime => { AnimalSounds(me, deltaTime); };
            World.me.cbUpdate += cbAnimalSounds;

            // One animator per animal slot. Slots that already have a value get their clip now,
            // and the rest stay empty until AnimalChange.
            animatedSprites = new SpriteAnimator[me.GetMaxAmountOfAnimals()];
            for (int x = 0; x < animatedSprites.Length; x++) {

                GameObject obj = new GameObject("animal");
                obj.transform.SetParent(gameObject.transform, false);
                if (me.rotated && transform.localScale.x > 0) {
                    obj.transform.localScale = new Vector3(-1, 1, 1);
                }
                SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
                sr.sortingLayerName = spriteRenderer.sortingLayerName;
                sr.sortingOrder = spriteRenderer.sortingOrder;
                sr.spriteSortPoint = SpriteSortPoint.Pivot;
                sr.enabled = spriteRenderer.enabled;
                animatedSprites[x] = obj.AddComponent<SpriteAnimator>();
                animatedSprites[x].animations = AnimationStore.getAnimation(me.GetTypeOfAnimal());
                if(me.GetAnimalVal(x) > 0) {
                    AnimalChange(me, x, me.GetAnimalVal(x));
                }
            }
            me.cbAnimalChange += AnimalChange;
        } else if (sprite == "GrainMill") {
            // A single sail child that shares the mill's animation set, so it needs the animator
            // that Register made from the mill's animations.
            animatedSprites = new SpriteAnimator[1];
            GameObject obj = new GameObject("sail");
            obj.transform.SetParent(gameObject.transform, false);
            // A looping spin sound kept apart from audioSource. UpdateAnimation starts and stops
            // it through GetComponent.
            AudioSource _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.volume = 0.5f;
            SoundController.AudioSettings(_audioSource);
            _audioSource.loop = true;
            _audioSource.clip = SoundStore.allSfx["mill-spinning"];
            SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
            sr.sortingLayerName = spriteRenderer.sortingLayerName;
            sr.sortingOrder = spriteRenderer.sortingOrder + 1;
            sr.enabled = spriteRenderer.enabled;
            animatedSprites[0] = obj.AddComponent<SpriteAnimator>();
            animatedSprites[0].animations = spriteAnimator.animations;
            if (!me.rotated) {
                animatedSprites[0].Play("Sails", true, 0);
            } else {
                animatedSprites[0].Play("Sails-mirror", true, 0);
            }
        } else if (me.TryGetComponent(out UnitTrainer ut)) {
            ut.cbOnUnitEnqueue += UpdateRecruits;
            ut.cbOnUnitTrained += UpdateRecruits;
            ut.cbOnTrainingCancelled += UpdateRecruits;
            // Four recruit slots start hidden; UpdateRecruits shows the first N of them, where N
            // is the training queue length.
            animatedSprites = new SpriteAnimator[4];
            for (int x = 0; x < animatedSprites.Length; x++) {
                GameObject obj = new GameObject("recruit");
                obj.transform.SetParent(gameObject.transform, false);
                if (me.rotated && transform.localScale.x > 0) {
                    obj.transform.localScale = new Vector3(-1, 1, 1);
                }
                SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
                sr.sortingLayerName = spriteRenderer.sortingLayerName;
                sr.sortingOrder = spriteRenderer.sortingOrder;
                sr.spriteSortPoint = SpriteSortPoint.Pivot;
                sr.enabled = false;
                sr.material = GameObjectController._teamColors[me.Faction.color];
                animatedSprites[x] = obj.AddComponent<SpriteAnimator>();
                animatedSprites[x].animations = spriteAnimator.animations;
            }
        }
        // Applies the current fog state to the building and to the children just created.
        DetermineVisibility(me);
        if(!me.IsHousing()) {
            me.cbOnProgressUpdate -= OnProgressUpdate;
        }
        // Gates switch their sprite on state changes, in OnStateChange.
        if(me.classification == BuildingClass.Gate) {
            me.cbOnStateChange += OnStateChange;
        }
        me.cbOnStateChange += OnDamaged;
        me.cbFireSeverityChange += OnFireChange;
    }
    /// <summary>
    /// Every child gets the main team-colour material, including smoke, fire and ware children.
    /// </summary>
    void OnFactionChanged(Building me, Faction prevFaction) {
        spriteRenderer.material = GameObjectController._teamColors[me.Faction.color];
        for (int i = 0, size = transform.childCount; i < size; i++) {
            transform.GetChild(i).GetComponent<SpriteRenderer>().material = spriteRenderer.material;
        }
    }
    private int HowManyFires(Building me, byte fire) {
        if (fire == 0) {
            return 0;
        }
        // Fire count scales with the severity byte and the footprint size. Example: 3 collision
        // tiles and fire 10 gives 10 / 4 = 2 fires; any non-zero fire gives at least 1 and at most
        // collision.Length (or 1 when there are no collision tiles).
        return Mathf.Clamp(fire / (me.collision.Length+1), 1, Mathf.Max(1, me.collision.Length));
    }
    /// <summary>
    /// Sets the number of fires from the severity. A goal of 0 removes them all; otherwise a
    /// positive value adds fires up to the goal, a negative value removes random fires down to it,
    /// and zero does nothing.
    /// </summary>
    void OnFireChange(Building me, byte fire, int value) {
        int goal = HowManyFires(me, fire);
        if(goal == 0) {//clear all fire
            for(int x = 0; x < fires.Count; x++) {
                Destroy(fires[x].obj);
            }
            fires.Clear();
        } else {
            if (value > 0) {//spawn fire everywhere
                //first copy tiles that don't have fire yet
                List<Tile> tiles = new List<Tile>();
                // The candidates are the anchor tile and the collision tiles that do not yet have
                // a fire.
                if (!IsTaken(me.tile, fires)) {
                    tiles.Add(me.tile);
                }
                for(int x = 0; x < me.collision.Length; x++) {
                    if (!IsTaken(me.collision[x], fires)) {
                        tiles.Add(me.collision[x]);
                    }
                }
                //then spawn fires in a loop
                while(fires.Count < goal) {
                    if(tiles.Count > 0) {
                        int index = Random.Range(0, tiles.Count);
                        Tile t = tiles[index];
                        tiles.RemoveAt(index);
                        GameObject obj = new GameObject("fire");
                        obj.transform.SetParent(transform);
                        if (me.collision.Length == 0) {
                            obj.transform.position = new Vector3(t.PosX, t.PosY);
                        } else {
                            // On larger footprints the flame is raised at random by up to 1.5
                            // units.
                            obj.transform.position = new Vector3(t.PosX, t.PosY + Random.Range(0, 1.5f));//best guess
                        }
                        obj.transform.localScale = Vector3.one * Random.Range(0.9f, 1.1f);
                        SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
                        sr.sortingLayerName = "Detail";
                        sr.sortingOrder = 1;
                        SpriteAnimator anim = obj.AddComponent<SpriteAnimator>();
                        anim.animations = AnimationStore.getAnimation("Fire");
                        anim.Play("default", true, 0);
                        fires.Add(new Effect(t, obj));
                    }
                }
            }else if(value < 0) {//remove fire randomly
                // Removes random fires until the count reaches the goal.
                while(fires.Count > goal) {
                    int index = Random.Range(0, fires.Count);
                    Destroy(fires[index].obj);
                    fires.RemoveAt(index);
                }
            }
        }
        
    }
    /// <summary>
    /// Checks with == whether any effect in the list was spawned on this tile.
    /// </summary>
    bool IsTaken(Tile tile, List<Effect> effects) {
        for(int x = 0; x < effects.Count; x++) {
            if(effects[x].tile == tile) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// More smoke as hit points fall. For example, with 3 collision tiles (4 slots) and 50 of 100
    /// hp, ceil(0.5*4)=2, giving 4-2=2 smokes. Full hp gives 0, and 1 of 100 hp gives 4-1=3, so
    /// while hp is above 0 the count never exceeds the number of collision tiles.
    /// </summary>
    private int HowManySmokes(Building me) {
        return me.collision.Length + 1 - Mathf.CeilToInt( (float)me.Hitpoints/me.MaxHitpoints * (me.collision.Length+1) );//maximize smoke to the complete building damaged
    }
    void OnDamaged(Building me) {
        // At zero hp the smokes are left in place; Unregister destroys the whole object.
        if(me.Hitpoints == 0) {
            return;
        }
        // Smokes are only added here, never removed. A lower non-zero goal leaves the existing
        // smokes in place, and only a goal of 0 clears them.
        int goal = HowManySmokes(me);
        if (goal == 0) {//clear all smokes
            for (int x = 0; x < smokes.Count; x++) {
                Destroy(smokes[x].obj);
            }
            smokes.Clear();
        } else {
            //first copy tiles that don't have smoke yet
            List<Tile> tiles = new List<Tile>();
            if (!IsTaken(me.tile, smokes)) {
                tiles.Add(me.tile);
            }
            for (int x = 0; x < me.collision.Length; x++) {
                if (!IsTaken(me.collision[x], smokes)) {
                    tiles.Add(me.collision[x]);
                }
            }
            //then spawn smokes in a loop
            while (smokes.Count < goal && tiles.Count > 0) {
                int index = Random.Range(0, tiles.Count);
                Tile t = tiles[index];
                tiles.RemoveAt(index);
                GameObject obj = new GameObject("smoke");
                obj.transform.SetParent(transform);
                if (me.collision.Length == 0) {
                    obj.transform.position = new Vector3(t.PosX, t.PosY);
                } else {
                    obj.transform.position = new Vector3(t.PosX, t.PosY + Random.Range(0.5f, 1));//best guess
                }
                obj.transform.localScale = Vector3.one * Random.Range(0.9f, 1.1f);
                SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
                sr.sortingLayerName = "Detail";
                sr.sortingOrder = 1;
                SpriteAnimator anim = obj.AddComponent<SpriteAnimator>();
                anim.animations = AnimationStore.getAnimation("Smoke");
                anim.Play("default", true, 0);
                smokes.Add(new Effect(t, obj));
            }
            
        }
    }
    //gates never get damaged so it's safe to set it strictly on complete
    void OnStateChange(Building me) {
        // A customValue above 0 shows sprite "_1", otherwise "_0".
        if(me.classification == BuildingClass.Gate) {
            if(me.customValue > 0) {
                spriteRenderer.sprite = SpriteStore.getSprite(Prototypes.buildingPrototypes[me.Type].sprite + "_1");
            } else {
                spriteRenderer.sprite = SpriteStore.getSprite(Prototypes.buildingPrototypes[me.Type].sprite + "_0");
            }
        }
    }
    /// <summary>
    /// Shows animal slot animalId at a stage that depends on the count; a value of 0 empties the
    /// slot. The clip name is "slot-stage". For example, cows with value 5 give 5/2=2, so clip
    /// "id-2". Chickens with value 4 give 4-1=3, reduced to 2, capped at 3, so 2. Other animals
    /// with value 2 give 1.
    /// </summary>
    void AnimalChange(Building me, int animalId, int animalVal) {
        if(animalVal == 0) {
            animatedSprites[animalId].enabled = false;
            animatedSprites[animalId].spriteRenderer.sprite = null;
        } else {
            animatedSprites[animalId].enabled = true;
            int maxStage = 2;
            int maxAnimalCount;
            if(me.TryGetAnimalType(out Ware w)) {
                if(w == Ware.Cows) {
                    maxAnimalCount = animalVal / 2;
                } else {
                    if(w == Ware.Chickens) {
                        maxStage = 3;
                    }
                    maxAnimalCount = animalVal - 1;
                    if(maxAnimalCount > 1) {
                        maxAnimalCount--;
                    }
                }
                
                animatedSprites[animalId].Play(string.Format("{0}-{1}", animalId, Mathf.Min(maxAnimalCount, maxStage)), true, 0);
            }
        }
    }
    void AnimalSounds(Building me, float deltaTime) {//graphics controls this. building might not be always enabled
        if (audioSource == null || !spriteRenderer.enabled) {
            return;
        }
        // Every 10 to 30 seconds it rolls for a sound, with a chance equal to the current animals
        // divided by 6; for example, 3 animals give 50%. There is no sound while the renderer is
        // hidden by fog.
        timeUntilNextSound -= deltaTime;
        if (timeUntilNextSound <= 0) {
            float soundPercentage = me.GetCurrAmountOfAnimals();//1-6
            timeUntilNextSound = Random.Range(10f, 30f);
            if (Random.value < soundPercentage / 6 && me.TryGetAnimalType(out Ware animal)) {
                AudioClip[] clips = SoundStore.actions[animal.ToString()];
                audioSource.volume = Random.Range(0.5f, 1);
                audioSource.PlayOneShot(clips[Random.Range(0, clips.Length)]);
            }
        }
    }
    /// <summary>
    /// Sets the material's alpha adjustment to -0.67 when transparent and to 0 otherwise, keeping
    /// the other three parts. Only the main renderer is changed.
    /// </summary>
    void ToggleTransparency(bool transparent) {//Transparent3DBlack
        Vector4 HSVAAdjust = spriteRenderer.material.GetVector("_HSVAAdjust");
        spriteRenderer.material.SetVector("_HSVAAdjust", transparent ? new Vector4(HSVAAdjust.x, HSVAAdjust.y, HSVAAdjust.z, -0.67f) : new Vector4(HSVAAdjust.x, HSVAAdjust.y, HSVAAdjust.z, 0));
    }
    /// <summary>
    /// Fits the UnitTrainer callback signatures; both overloads just redraw the recruits.
    /// </summary>
    void UpdateRecruits(Building me, UnitTrainer school, string ut) {
        UpdateRecruits(me);
    }
    void UpdateRecruits(Building me, UnitTrainer school) {
        UpdateRecruits(me);
    }

    /// <summary>
    /// Fleshworks play the main "Work" animation while anything is queued. Other trainers show one
    /// recruit child per queued unit, up to the four slots, each playing its own "Recruit{x}" clip.
    /// </summary>
    void UpdateRecruits(Building me) {
        if (me.classification == BuildingClass.Fleshworks) {//handle flesh differently
            if (me.GetComponent<UnitTrainer>().GetQueueCount() == 0) {
                UpdateAnimation(me, "");
                return;
            }
            UpdateAnimation(me, "Work");
            return;
        }
        // While the building is masked or not revealed, every recruit child is hidden and its
        // animator stopped.
        if (!spriteRenderer.enabled || !World.me.fogManager.IsBuildingRevealed(me)) {
            for (int x = 0; x < animatedSprites.Length; x++) {
                animatedSprites[x].spriteRenderer.enabled = false;
                animatedSprites[x].enabled = false;//so that the layers doesn't rotate when that's set
            }
            return;
        }
        int size = me.GetComponent<UnitTrainer>().GetQueueCount();
        for (int x = 0; x < animatedSprites.Length; x++) {
            if (x < size) {
                animatedSprites[x].spriteRenderer.enabled = true;
                animatedSprites[x].Play(string.Format("Recruit{0}", x), true, 0);
            } else {
                animatedSprites[x].spriteRenderer.enabled = false;
                animatedSprites[x].enabled = false;//so that the layers doesn't rotate when that's set
            }
        }
    }
    /// <summary>
    /// Pairs a smoke or fire object with the tile it occupies, so IsTaken can tell which tiles are
    /// already used.
    /// </summary>
    class Effect {
        public GameObject obj;
        public Tile tile;
        public Effect(Tile tile, GameObject obj) {
            this.tile = tile;
            this.obj = obj;
        }
    }
}
