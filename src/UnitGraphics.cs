/*
 * Builds and maintains the visible form of one unit. Register adds a sprite renderer, animator,
 * audio source and collider to this GameObject, picks a sprite variation, and subscribes handlers
 * to the unit's callbacks. After that the unit drives everything through those callbacks: graphics
 * messages route to ticking, pausing, visibility checks, sounds and animation changes, while tile,
 * direction, faction, buff and status changes update position, animation, material and visibility.
 * On death most subscriptions and the collider are removed, but the message and decay handlers
 * stay until decay calls Unregister, which destroys the GameObject. The variation chosen at
 * registration is reused whenever sprite and animation names are rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnitGraphics : ObjectGraphics
{
    /// <summary>
    /// Renderer of a child object that is created only for local-faction units needing food; it
    /// stays null otherwise, so each use checks it first.
    /// </summary>
    private SpriteRenderer thoughtBubble;
    /// <summary>
    /// Set near the end of Register and cleared in OnDeath, so Data returns null once the unit has
    /// died.
    /// </summary>
    private Unit selectionData;
    /// <summary>
    /// Suffix appended to the prototype sprite name when sprite and animation keys are built; it
    /// stays null when no variation was picked.
    /// </summary>
    private string variation;
    /// <summary>
    /// Overlay objects keyed by the buff that created them; only buffs whose graphics name a known
    /// animation get an entry.
    /// </summary>
    private Dictionary<Buff, GameObject> buffGraphics = new Dictionary<Buff, GameObject>();

    public Unit Data { get { return selectionData; } }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        //graphics
        thoughtBubble = null;
        buffGraphics = null;
    }

    /// <summary>
    /// Must run once before any handler, since it creates every component the handlers read:
    /// renderer, animator, audio source and collider.
    /// </summary>
    public void Register(Unit me)
    {
        UnitPrototype proto = Prototypes.unitPrototypes[me.Type];

        string sprite = proto.sprite;
        // With N variations, Random.Range(0, N) picks 0..N-1 and 0 keeps the base sprite, so N = 3
        // gives a one-in-three chance of the plain sprite and appends "1" or "2" otherwise.
        if (proto.variations > 0)
        {
            int i = UnityEngine.Random.Range(0, proto.variations);     //choose std character sprite or a specialised one, if available
            if (i > 0)
            {
                variation = i.ToString();
                sprite += variation;
            }
        }
        else if (proto.sprite == "Zombie")
        {
            // Zombie sprites without listed variations get variation "1" about 80% of the time; it
            // is not appended to the first sprite here, but OnTransform and UpdateAnimation add it
            // when they rebuild names.
            if (UnityEngine.Random.value <= 0.8f)
            {
                variation = "1";
            }
        }

        gameObject.transform.position = new Vector3(me.X, me.Y, 0);
        SpriteRenderer spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sortingLayerName = "Detail";

        // Starts hidden if the unit is hidden, or if its faction shares no vision with the local
        // faction and its tile is not revealed in the fog.
        if (me.IsHidden || !(me.Faction.SharesVisionWith(Faction.LocalFaction) || World.me.fogManager.IsRevealed(me.tile.X, me.tile.Y)))
        {
            spriteRenderer.enabled = false;
        }
        spriteRenderer.spriteSortPoint = SpriteSortPoint.Pivot;
        this.spriteRenderer = spriteRenderer;

        SpriteAnimator spriteAnim = gameObject.AddComponent<SpriteAnimator>();
        spriteAnim.animations = AnimationStore.getAnimation(sprite);
        this.spriteAnimator = spriteAnim;

        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.outputAudioMixerGroup = GameObjectController._highPriMixerGroup;
        SoundController.AudioSettings(audioSource);

        // Units with speed 0 or below use the bare sprite name; moving units use a per-direction
        // key such as "Name_3", where 3 is the Direction's integer value.
        if (me.speed <= 0)
        {
            spriteRenderer.sprite = SpriteStore.getSprite(sprite);
        }
        else
        {
            spriteRenderer.sprite = SpriteStore.getSprite(string.Format("{0}_{1}", sprite, (int)me.Direction));
        }

        // A unidirectional sprite may have no static frame; in that case the looping walk
        // animation starts from frame 0 so the unit is drawn at all.
        if (AnimationStore.IsUnidirectional(proto.sprite) && spriteRenderer.sprite == null)
        {
            spriteAnim.Play("Walk", true, 0);
        }

        if (me.State != State.Dead)
        {
            // DetermineVisibility later enables or disables whichever of these two colliders
            // exists; the box is 0.75 by 1.5 units.
            if (spriteRenderer.sprite != null)
            {
                //only sprite units have hitboxes (for now)
                PolygonCollider2D pc = gameObject.AddComponent<PolygonCollider2D>();
                pc.enabled = !me.IsHidden;
            }
            else
            {
                BoxCollider2D bc = gameObject.AddComponent<BoxCollider2D>();
                bc.size = new Vector2(0.75f, 1.5f);
                bc.enabled = !me.IsHidden;
            }
        }
        // The team-colored material is looked up by faction color; OnFactionChange and removal of
        // a grayscale buff repeat this lookup.
        spriteRenderer.material = GameObjectController._teamColors[me.Faction.color];

        selectionData = me;
        // OnDeath undoes most of these subscriptions, and Unregister removes the message and decay
        // handlers that OnDeath keeps.
        me.cbOnAfterTransform += OnTransform;
        me.cbSendGraphicsMessage += OnRecieveMessage;
        me.cbOnLeaveTile += OnLeaveTile;
        me.cbOnEnterTile += OnEnterTile;
        me.cbOnFactionChange += OnFactionChange;
        me.cbOnUnitBuffsChange += OnBuffChange;
        me.cbOnDirectionChange += OnDirectionChange;
        me.cbSaveData += OnSave;
        me.cbOnDeath += OnDeath;
        me.cbOnDecay += Unregister;
        me.cbOnUnitStatusChange += OnStatusChange;

        Spellcaster spellcaster;
        if (me.TryGetComponent(out spellcaster))
        {
            spellcaster.cbFinishCasting += PlaySpellSfx;
        }

        // A unit that is already dead here goes straight through OnDeath, which unsubscribes the
        // live-unit handlers just added and drops the collider.
        if (me.State == State.Dead)
        {
            OnDeath(me);
        }
        else
        {
            if (me.Faction == Faction.LocalFaction && me.RequiresFood())
            {
                GameObject thoughtBubble = new GameObject("thought bubble");
                SpriteRenderer tbSR = thoughtBubble.AddComponent<SpriteRenderer>();
                tbSR.sortingLayerName = "Thought Bubbles";
                // The bubble uses its own sorting layer with the unit's order, and SetParent with
                // false keeps its local position, so it sits at the unit's origin.
                tbSR.sortingOrder = spriteRenderer.sortingOrder;
                thoughtBubble.transform.SetParent(gameObject.transform, false);
                this.thoughtBubble = tbSR;
            }
            // Each active buff is replayed as newly added so overlays, grayscale and scale match
            // the unit's current buffs.
            me.IterateBuffs(delegate (Buff b) { OnBuffChange(me, b, true); }); //get all active buffs
        }

        // PlaySound splits this name on spaces and expects exactly three parts, id, type and
        // sprite, so the format must stay in step with it.
        name = string.Format("{0} {1} {2}", me.Id, me.Type, sprite);
    }

    /// <summary>
    /// Removes the live-unit visuals and subscriptions but keeps the GameObject, sprite and message
    /// handler, so the corpse can still animate until decay.
    /// </summary>
    private void OnDeath(Unit me)
    {
        if (thoughtBubble)
        {
            Destroy(thoughtBubble.gameObject);
        }

        foreach (GameObject go in buffGraphics.Values)
        {
            Destroy(go);
        }
        buffGraphics.Clear();

        selectionData = null;
        me.cbOnAfterTransform -= OnTransform;
        me.cbOnLeaveTile -= OnLeaveTile;
        me.cbOnEnterTile -= OnEnterTile;
        me.cbOnFactionChange -= OnFactionChange;
        me.cbOnUnitBuffsChange -= OnBuffChange;
        me.cbOnDirectionChange -= OnDirectionChange;
        me.cbOnDeath -= OnDeath;
        me.cbOnUnitStatusChange -= OnStatusChange;
        // Dead units get no hitbox, which matches Register adding no collider to a unit that is
        // already dead.
        Destroy(GetComponent<PolygonCollider2D>());
        Destroy(GetComponent<BoxCollider2D>());
    }

    /// <summary>
    /// Runs through cbOnDecay: it removes the two handlers OnDeath left in place and destroys the
    /// whole GameObject, along with its child bubble and overlays.
    /// </summary>
    private void Unregister(Unit me)
    {
        me.cbSendGraphicsMessage -= OnRecieveMessage;
        me.cbOnDecay -= Unregister;
        Destroy(gameObject);
    }

    /// <summary>
    /// Records the current animation name, frame and pause flag; an empty name means no animation
    /// was playing.
    /// </summary>
    private void OnSave(UnitData data)
    {
        data.currentAnimFrame = spriteAnimator.currentFrame;
        data.animation = (spriteAnimator.currentAnimation != null) ? spriteAnimator.currentAnimation.name : "";
        data.animPaused = spriteAnimator.paused;
    }

    /// <summary>
    /// Rebuilds the animation set from the new type's sprite plus the stored variation, so a unit
    /// that picked variation "2" keeps it; "0" counts as no variation.
    /// </summary>
    private void OnTransform(Unit me, string oldType)
    {
        string newSprite = Prototypes.unitPrototypes[me.Type].sprite;
        if(!string.IsNullOrEmpty(variation) && variation != "0")
        {
            newSprite += variation;
        }
        spriteAnimator.animations = AnimationStore.getAnimation(newSprite);
        // This keeps the three-part name format that PlaySound parses.
        name = string.Format("{0} {1} {2}", me.Id, me.Type, newSprite);
    }

    /// <summary>
    /// A null action is a tick with integer as the tick count; "Pause" pauses when integer is 1;
    /// "PlaySound…" plays a clip; any other string is an animation name, with integer as the start
    /// frame.
    /// </summary>
    private void OnRecieveMessage(Unit me, string action, int integer)
    {
        if (action == null)
        {
            Tick(me, me.Direction, me.timer, integer);
            return;
        }
        if (action == "Pause")
        {
            spriteAnimator.paused = (integer == 1);
            return;
        }
        if (action == "DetermineVisibility")
        {
            transform.position = new Vector3(me.X, me.Y);
            DetermineVisibility(me);
            return;
        }

        if (action.StartsWith("PlaySound"))
        {
            // Sounds are skipped while the unit is not shown, because DetermineVisibility switches
            // the renderer and the audio source together.
            if (spriteRenderer.enabled && audioSource.enabled)
            {
                if (action == "PlaySoundChest")
                {
                    AudioClip ac = SoundStore.allSfx["open-chest"];
                    audioSource.PlayOneShot(ac);
                }
                else
                {
                    AudioClip[] acList;
                    if (SoundStore.actions.TryGetValue(Prototypes.unitPrototypes[me.Type].sprite, out acList))
                    {
                        // integer picks the clip index, and an index past the end plays nothing.
                        if (integer < acList.Length)
                        {
                            AudioClip ac = acList[integer];
                            audioSource.PlayOneShot(ac);
                        }
                    }
                }
            }
        }
        else
        {
            // Without a unit there is no direction or state to resolve, so the action is played as
            // a raw animation name.
            if(me == null)
            {
                spriteAnimator.Play(action, AnimationStore.IsLooping(action), integer);
                return;
            }
            UpdateAnimation(me, me.Direction, me.timer, action, integer);
        }
    }

    /// <summary>
    /// Takes the type and sprite back out of the GameObject name; i = -1 plays a random clip keyed
    /// by the prototype's deathSfx plus "-Die", and any other i indexes the sprite's action clips.
    /// </summary>
    public override void PlaySound(int i)
    {
        if (!audioSource.enabled || !spriteRenderer.enabled || SoundStore.actions == null)
        {
            return;
        }

        string[] nameParts = name.Split(' ');
        if (nameParts.Length == 3)
        {
            string spriteName = nameParts[2];
            string typeName = nameParts[1];
            if (i == -1) //DEATH
            {
                if (SoundStore.actions.TryGetValue(Prototypes.unitPrototypes[typeName].deathSfx + "-Die", out AudioClip[] acList))
                {
                    audioSource.PlayOneShot(acList[UnityEngine.Random.Range(0, acList.Length)]);
                }
            }
            else
            {
                if (SoundStore.actions.TryGetValue(spriteName, out AudioClip[] acList))
                {
                    audioSource.PlayOneShot(acList[i]);
                }
                else
                {
                    Debug.LogError("EXCEPTION: type(" + typeName + ") sprite(" + spriteName + ") is an invalid unit for sound types");
                }
            }
        }
        else {
            Debug.LogError(name);
        }
    }

    /// <summary>
    /// Hooked to the caster's finish-casting callback in Register; a missing sfx key only logs a
    /// warning.
    /// </summary>
    private void PlaySpellSfx(Unit me, Spellcaster sp, Spell spell)
    {
        if (SoundStore.allSfx.TryGetValue(spell.sfx, out AudioClip ac))
        {
            audioSource.PlayOneShot(ac);
        }
        else
        {
            Debug.LogWarning("Missing sound effect ('" + spell.sfx + "')for spell " + spell.name);
        }
    }

    /// <summary>
    /// Plays a random clip from a fixed action list, and only while audio is enabled.
    /// </summary>
    private void GenericAxeSfx()
    {
        if (audioSource.enabled)
        {
            AudioClip[] acList = SoundStore.actions["GenericAxeHit"];
            audioSource.PlayOneShot(acList[UnityEngine.Random.Range(0, acList.Length)]);
        }
    }

    private void GenericSwordSfx()
    {
        if (audioSource.enabled)
        {
            AudioClip[] acList = SoundStore.actions["GenericSwordHit"];
            audioSource.PlayOneShot(acList[UnityEngine.Random.Range(0, acList.Length)]);
        }
    }

    private void GenericMagicSfx()
    {
        if (audioSource.enabled)
        {
            AudioClip[] acList = SoundStore.actions["GenericMagic"];
            audioSource.PlayOneShot(acList[UnityEngine.Random.Range(0, acList.Length)]);
        }
    }

    /// <summary>
    /// Reads selectionData and its workplace without checks, so both must be set.
    /// </summary>
    private void OnWorkStart()
    {
        PlayInsideAnim(selectionData, selectionData.workplace, "Work", true);
    }

    private void WorkplaceDelayedWorkAnim()
    {
        // Sets the workplace building's animation, not this unit's.
        selectionData.workplace.Animation = "WorkDelayed";
    }

    /// <summary>
    /// Waits until the end of the frame through a coroutine started by name; the empty animation
    /// name then makes UpdateAnimation show the idle pose.
    /// </summary>
    private void ResetAnimation()
    {
        StartCoroutine("ResetAnimationCOROUTINE");
    }
    private IEnumerator ResetAnimationCOROUTINE()
    {
        yield return new WaitForEndOfFrame();
        UpdateAnimation(selectionData, selectionData.Direction, selectionData.timer, "", 0);
    }

    //NOTE: animation
    private void ChangeSortingOrder(int i)
    {
        spriteRenderer.sortingOrder = i;
    }

    private void OnLeaveTile(Unit me)
    {
        DetermineVisibility(me);
    }
    /// <summary>
    /// On a building tile that blocks movement, the position and visibility are left unchanged.
    /// </summary>
    private void OnEnterTile(Unit me, Tile lastTile)
    {
        if (me.tile.building == null || me.tile.building.IsCollisionWalkable(me.tile))
        {
            transform.position = new Vector3(me.X, me.Y);
            DetermineVisibility(me);
        }
    }

    /// <summary>
    /// A unit counts as revealed or masked if either its current tile or the tile it is moving to
    /// is, so it stays shown while crossing a fog edge.
    /// </summary>
    private bool IsRevealed(Unit me) { return World.me.fogManager.IsRevealed(me.tile.X, me.tile.Y) || World.me.fogManager.IsRevealed(me.nextTile.X, me.nextTile.Y); }
    private bool IsMasked(Unit me) { return World.me.fogManager.IsMasked(me.tile.X, me.tile.Y) || World.me.fogManager.IsMasked(me.nextTile.X, me.nextTile.Y); }

    /// <summary>
    /// Dead units ignore the hidden flag: a masked tile hides the corpse, a revealed one shows it
    /// normally, and anything in between shows it darkened.
    /// </summary>
    private void DetermineVisibility(Unit me)
    {
        if (me.State == State.Dead)
        {
            if (IsMasked(me))
            {
                spriteRenderer.enabled = false;
            }
            else
            {
                if (IsRevealed(me))
                {
                    spriteRenderer.enabled = true;
                    Misc.DarkenMaterial(spriteRenderer.material, false);
                }
                else
                {
                    spriteRenderer.enabled = true;
                    Misc.DarkenMaterial(spriteRenderer.material, true);
                }
            }
            return;
        }
        bool newEnabled = false;
        // A unit standing on its workplace tile and not moving is shown exactly when the workplace
        // building is revealed.
        if (me.workplace != null && me.tile == me.workplace.tile && me.nextTile == me.tile)
        {
            newEnabled = World.me.fogManager.IsBuildingRevealed(me.tile.building);
        }
        else
        {
            newEnabled = !me.IsHidden && IsRevealed(me);
            // Hides a walker for the first half of leaving a blocking building tile and the second
            // half of entering one, e.g. at progress 0.3 it is still inside the old building and
            // at 0.7 already inside the new one.
            if ((me.tile.building != null && !me.tile.building.IsCollisionWalkable(me.tile) && me.NextTileProgress <= 0.5f)
                || (me.nextTile.building != null && !me.nextTile.building.IsCollisionWalkable(me.nextTile) && me.NextTileProgress >= 0.5f))
            {
                newEnabled = false;
            }
        }
        // It acts only on a change, then switches the renderer, audio, collider, bubble and each
        // overlay's renderer and animator to the same value.
        if (spriteRenderer.enabled != newEnabled)
        {
            if (thoughtBubble)
            {
                thoughtBubble.enabled = newEnabled;
            }
            spriteRenderer.enabled = newEnabled;
            audioSource.enabled = newEnabled;

            if (TryGetComponent(out PolygonCollider2D pc))
            {
                pc.enabled = newEnabled;
            }
            else if (TryGetComponent(out BoxCollider2D bc))
            {
                bc.enabled = newEnabled;
            }

            if (buffGraphics.Count > 0)
            {
                foreach (GameObject go in buffGraphics.Values)
                {
                    go.GetComponent<SpriteRenderer>().enabled = newEnabled;
                    go.GetComponent<SpriteAnimator>().enabled = newEnabled;
                }
            }
        }
    }

    private void OnStatusChange(Unit me)
    {
        DetermineVisibility(me);
    }

    /// <summary>
    /// Restarts the current animation facing the new way at the same frame; the base name is the
    /// text before the first underscore, so "Walk_N" becomes "Walk" and UpdateAnimation adds the
    /// new direction.
    /// </summary>
    private void OnDirectionChange(Unit me)
    {
        if (spriteAnimator.currentAnimation == null)
        {
            UpdateAnimation(me, me.Direction, 0, "", 0);
        }
        else
        {
            UpdateAnimation(me, me.Direction, 0, spriteAnimator.currentAnimation.name.Split('_')[0], spriteAnimator.currentFrame);
        }
    }

    private void OnFactionChange(Unit me, Faction prevFaction)
    {
        spriteRenderer.material = GameObjectController._teamColors[me.Faction.color];
    }

    /// <summary>
    /// "Grayscale" swaps in a gray material and freezes the animation, and removal restores team
    /// colors; "Gigantism" scales to 1.5; any other name with a matching animation gets a child
    /// overlay.
    /// </summary>
    private void OnBuffChange(Unit me, Buff buff, bool isNew)
    {
        string graphicType = Prototypes.buffs[buff.name].graphics;
        if (graphicType == "Grayscale")
        {
            if (isNew)
            {
                if (thoughtBubble)
                {
                    thoughtBubble.sprite = null;
                }
                spriteRenderer.material = GameObjectController._grayscaleMat;
                spriteAnimator.paused = true;
            }
            else
            {
                OnFactionChange(me, null);
                spriteAnimator.paused = false;
            }
        }
        else if (graphicType == "Gigantism")
        {
            if (isNew)
            {
                transform.localScale = new Vector3(1.5f, 1.5f);
            }
            else
            {
                transform.localScale = new Vector3(1f, 1f);
            }
        }
        else if (!string.IsNullOrEmpty(graphicType) && AnimationStore.tryGetAnimation(graphicType, out SpriteAnimator.Animation[] anim))
        {
            if (isNew) //aka stacks
            {
                // No overlay is made while the unit holds another buff of the same name, so stacks
                // of one buff don't draw repeated overlays.
                bool duplicate = false;
                me.IterateBuffs(delegate (Buff b)
                {
                    if(b.name == buff.name && b != buff)
                    {
                        duplicate = true;
                    }
                });

                if (duplicate)
                {
                    return;
                }

                GameObject go = new GameObject(buff.name);
                go.transform.SetParent(transform, false);
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                // The overlay starts with the unit's current visibility, and DetermineVisibility
                // keeps it in step after that.
                sr.enabled = spriteRenderer.enabled && !me.IsHidden;
                sr.sortingLayerName = "Detail";
                sr.sortingOrder = 1;

                SpriteAnimator spa = go.AddComponent<SpriteAnimator>();
                spa.animations = anim;

                //add triggers
                if(anim[0].triggers != null)
                {
                    // Added only when the first animation defines triggers, and given the
                    // overlay's animator.
                    ObjectGraphics og = go.AddComponent<ObjectGraphics>();
                    og.spriteAnimator = spa;
                }

                spa.Play("default", true, 0);

                buffGraphics.Add(buff, go);
            }
            else if(!isNew && buffGraphics.TryGetValue(buff, out GameObject go))
            {
                buffGraphics.Remove(buff);
                Destroy(go);
            }
        }
    }

    /// <summary>
    /// tickCount spaces out the work: visibility is checked every 4th tick, and the bubble updates
    /// when tickCount % 10 is 2 (ticks 2, 12, 22…).
    /// </summary>
    private void Tick(Unit me, Direction _dir, short timer, int tickCount)
    {
        if (!spriteRenderer.enabled)
        {
            if (me.State == State.Dead)
            {
                //we don't want to save the entire action-based state in case the unit becomes visible
                //so whenever it enables visibility after death, we teleport it to where it should be
                spriteRenderer.enabled = IsRevealed(me);
                transform.position = new Vector3(me.X, me.Y, 0);
            }
            return; //don't tick if invisible
        }

        if (me.State == State.Moving)
        {
            if(me.CustomQuery(u_Component.Query.IsDoingDelivery))
            {
                // Delivery walk speed follows faction rations: -1 gives 0.67, 0 gives 1 and 2
                // gives 1.66.
                spriteAnimator.speed = me.Faction.rations == -1 ? 0.67f : 1 + me.Faction.rations * 0.33f;
            }
            // Walking pauses while the next tile needs unit registration and is not held by this
            // unit, except for "Spark" units.
            spriteAnimator.paused = me.Type != "Spark" && me.nextTile.unit != me && me.nextTile.RequiresUnitRegistration();

            if (tickCount % 4 == 0)
            {
                DetermineVisibility(me);
            }

            if (spriteRenderer.enabled && !spriteAnimator.paused)
            {
                // Straight moves and moves within one tile use the unit's coordinates, while
                // passing between two tiles follows the curved path.
                if (me.isPassing == false || me.tile == me.nextTile)
                {
                    transform.position = new Vector3(me.X, me.Y, 0);
                }
                else
                {
                    //are we smoothly travelling along the tile's curve?
                    transform.position = (Vector3)Geometry.CurvedPath(me);
                }
            }
        }

        if (thoughtBubble != null)
        {
            // The bubble clears when the unit is not shown, is protesting, or stands on a tile
            // that needs no unit registration.
            if (!spriteRenderer.enabled
                || me.State == State.Protesting
                || !me.tile.RequiresUnitRegistration())
            {
                thoughtBubble.sprite = null;
            }
            else if (tickCount % 10 == 2)
            {
                // The first match wins: dying (1 HP or less with hunger at 0 or below or severe
                // disease), hungry (hunger at or below 119800), maintenance work, homeless, then
                // heading home or to work.
                if (me.Hitpoints <= 1 && (me.hunger <= 0 || me.HasBuff("Severe_Disease")))
                {
                    thoughtBubble.sprite = GameObjectController._thoughtBubbleDying;
                }
                else if (me.hunger <= 119800)
                {
                    thoughtBubble.sprite = GameObjectController._thoughtBubbleHungry;
                }
                else if (me.CustomQuery(u_Component.Query.IsDoingMaintenanceWork))
                {
                    thoughtBubble.sprite = GameObjectController._thoughtBubbleWork;
                }
                else if (me.CustomQuery(u_Component.Query.IsHomeless))
                {
                    thoughtBubble.sprite = GameObjectController._thoughtBubbleHomeless;
                }
                else if ((me.home != null && me.tile != me.destTile && me.destTile == me.home.tile) || (me.workplace != null && me.tile != me.destTile && me.destTile == me.workplace.tile))
                {
                    thoughtBubble.sprite = GameObjectController._thoughtBubbleHome;
                }
                else if (thoughtBubble.sprite != null)
                {
                    thoughtBubble.sprite = null;
                }
            }
        }
    }

    /// <summary>
    /// The animation name is animName + building sprite + occupant index when that index is above
    /// 0, e.g. "Work" in sprite "Forge" for occupant 2 gives "WorkForge2"; an empty name becomes
    /// "Idle" + building sprite.
    /// </summary>
    private void PlayInsideAnim(Unit me, Building b, string animName, bool loop)
    {
        BuildingPrototype bp = Prototypes.buildingPrototypes[b.Type];
        UnitPrototype up = Prototypes.unitPrototypes[me.Type];
        string sprite = up.sprite;
        // For these two buildings "Work" is sound only: a looping building clip plays and the
        // unit's sprite and animator are turned off; any other animation stops and clears that
        // clip.
        if (bp.sprite == "MagicTent" || bp.sprite == "GrainMill")
        {
            if(animName == "Work")
            {
                if (audioSource && audioSource.enabled)
                {
                    if (audioSource.enabled && SoundStore.actions.TryGetValue(bp.sprite, out AudioClip[] acList))
                    {
                        audioSource.clip = acList[0];
                        audioSource.loop = true;
                        audioSource.Play();
                    }
                }

                spriteAnimator.enabled = false;
                spriteRenderer.enabled = false;
                return;
            }
            else
            {
                if (audioSource)
                {
                    audioSource.loop = false;
                    audioSource.Stop();
                    audioSource.clip = null;
                }
            }
        }

        transform.position = new Vector3(me.X, me.Y, 0);

        if (animName == "")
        {
            animName = "Idle" + bp.sprite;
        }
        else
        {
            animName = animName + bp.sprite;
        }

        // Rotated buildings mirror the unit horizontally, and UpdateAnimation resets a negative x
        // scale on its next call; Gallows move the unit to the collision tile at index 10 instead.
        if (b.rotated)
        {
            if (bp.sprite == "Gallows")
            {
                //animated transform movement instead of flipping
                Tile center = me.workplace.collision[10];
                transform.position = new Vector3(center.PosX, center.PosY);
            }
            else
            {
                gameObject.transform.localScale = new Vector3(-1, 1, 1);
            }
        }

        int index;
        if (b.TryGetComponent(out Garrison garrison))
        {
            index = garrison.GetIndexOf(me);
        }
        else
        {
            index = b.GetIndexOfInhabitant(me);
        }
        if (index > 0)
        {
            animName += index;
        }

        // Renderer and audio are only switched on here when the building is revealed; otherwise
        // they keep their current state.
        if (World.me.fogManager.IsBuildingRevealed(b))
        {
            spriteRenderer.enabled = true;
            audioSource.enabled = true;
        }
        spriteAnimator.enabled = true;
        // With no matching animation it falls back to a static sprite named unit sprite +
        // "_Inside_" + animName, and if that is missing too the unit is hidden.
        if(spriteAnimator.GetAnimation(animName) == null)
        {
            spriteAnimator.enabled = false;
            if (SpriteStore.tryGetSprite(sprite + "_Inside_" + animName, out Sprite s))
            {
                spriteRenderer.sprite = s;
                spriteAnimator.enabled = true;
            }
            else
            {
                if (Debug.isDebugBuild)
                {
                    Debug.LogWarning(sprite + " " + animName + " is an invalid animation");
                }
                spriteRenderer.enabled = false;
            }
        }
        else
        {
            spriteAnimator.Play(animName, loop);
        }
    }

    /// <summary>
    /// Chooses by case: a hidden unit at its workplace destination goes to PlayInsideAnim; an empty
    /// name shows the idle pose; a unidirectional animation plays as is; anything else gets a
    /// directional or carry variant.
    /// </summary>
    public void UpdateAnimation(Unit me, Direction _dir, short timer, string animName, int startFrame = 0) //animName is set to switch animations when a unit chops a tree
    {
        if (spriteAnimator == null && animName != "")
        {
            return; //assume no animations exist that were meant to be played
        }

        bool loop = AnimationStore.IsLooping(animName);
        // Undoes the mirroring that PlayInsideAnim applies for rotated buildings.
        if (gameObject.transform.localScale.x < 0)
        {
            gameObject.transform.localScale = new Vector3(1, 1, 1);
        }

        // A null variation concatenates as an empty string.
        string sprite = Prototypes.unitPrototypes[me.Type].sprite + variation;
        if(me.tile == me.destTile && me.workplace != null && me.tile == me.workplace.tile && me.IsHidden)
        {
            // "Work" plays a one-shot WorkStart animation first when the building has one.
            if (animName == "Work" && spriteAnimator.GetAnimation("WorkStart" + Prototypes.buildingPrototypes[me.workplace.Type].sprite) != null)
            {
                PlayInsideAnim(me, me.workplace, "WorkStart", false);
            }
            else
            {
                PlayInsideAnim(me, me.workplace, animName, loop);
            }
        }
        else if (animName == "")
        {
            // Tries the directional sprite, then the bare sprite; the animator then plays
            // Idle_<direction> if it exists, else Walk when no static sprite was found, else it
            // stays off so the static sprite shows.
            spriteRenderer.sprite = SpriteStore.getSprite(string.Format("{0}_{1}", sprite, (int)_dir));
            if(spriteRenderer.sprite == null)
            {
                spriteRenderer.sprite = SpriteStore.getSprite(sprite);
            }
            animName = string.Format("Idle_{0}", me.Direction);
            if(spriteAnimator.GetAnimation(animName) != null)
            {
                spriteAnimator.enabled = true;
                spriteAnimator.Play(animName, true);
            }
            else if (spriteRenderer.sprite == null)
            {
                spriteAnimator.enabled = true;
                spriteAnimator.Play("Walk", true);
            }
            else
            {
                spriteAnimator.enabled = false;
            }
        }
        else if (AnimationStore.IsUnidirectional(sprite, animName))
        {
            spriteAnimator.enabled = true;
            spriteAnimator.Play(animName, loop);
        }
        else
        {
            if (me.IsHidden)
            {
                spriteRenderer.enabled = false;
            }
            spriteAnimator.enabled = true;

            // Wares can share a carry look (jewelry and crystals use coins, wine and cider use
            // ale, apples and grapes use chestnuts); any other ware maps to Carry + ware name
            // without underscores, so a ware named Ab_Cd gives "CarryAbCd_N".
            if(me.carriedWare != Ware.NONE && animName.StartsWith("Walk"))
            {
                if (me.carriedWare == Ware.Jewelry || me.carriedWare == Ware.Crystals)
                {
                    animName = string.Format("CarryCoins_{0}", _dir);
                }
                else if (me.carriedWare == Ware.Wine || me.carriedWare == Ware.Cider)
                {
                    animName = string.Format("CarryAle_{0}", _dir);
                }
                else if (me.carriedWare == Ware.Raw_Chestnuts || me.carriedWare == Ware.Apples || me.carriedWare == Ware.Grapes)
                {
                    animName = string.Format("CarryChestnuts_{0}", _dir);
                }
                else
                {
                    animName = string.Format("Carry{0}_{1}", me.carriedWare.ToString().Replace("_", ""),_dir);
                }

                // Falls back first to CarryFlour_<dir> and then to Carry_<dir>.
                if (spriteAnimator.GetAnimation(animName) == null)
                {
                    animName = string.Format("CarryFlour_{0}", _dir);
                    if(Debug.isDebugBuild)
                    {
                        Debug.LogWarning(string.Format("{0} missing carry animation for {1}", sprite, me.carriedWare));
                    }
                }
                if (spriteAnimator.GetAnimation(animName) == null)
                {
                    animName = string.Format("Carry_{0}", _dir);
                }
            }
            else
            {
                // For animations without diagonal frames, N, E and S move one step up the
                // Direction values and W one step down; other directions are left as they are.
                if (AnimationStore.IsNonDiagonal(me.Type, animName))
                {
                    switch (_dir)
                    {
                        case Direction.N:
                        case Direction.E:
                        case Direction.S:
                            _dir += 1;
                            break;
                        case Direction.W: _dir -= 1;
                            break;
                        default: break;
                    }
                }
                animName = string.Format("{0}_{1}", animName, _dir);

                if(animName == "Eating")
                {
                    startFrame = UnityEngine.Random.Range(0, spriteAnimator.GetAnimation(animName).frames.Length);
                }
            }
            // startFrame lets callers such as OnDirectionChange resume partway through an
            // animation.
            spriteAnimator.Play(animName, loop, startFrame);
        }
    }
}
