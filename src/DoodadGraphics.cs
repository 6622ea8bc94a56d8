/*
 * Builds and maintains the sprite for one Doodad: register picks a sorting layer, an optional
 * animator, a position and a starting fog look, then subscribes to the doodad's callbacks.
 * register must run first, because every other method uses the spriteRenderer it creates. Damage
 * and stage changes then call updateSprite, graphics messages are routed to the unmask, reveal and
 * grey handlers, and destruction calls unregister. Grain and Flax past stage 1 gain a child
 * "FrontLayer" renderer, which the fog handlers also update through child 0.
 */
using UnityEngine;
using System;

public class DoodadGraphics : ObjectGraphics
{
	public void register(Doodad me)
	{
		float x = me.tile.PosX;
		float y = me.tile.PosY;

		spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
		// Ground cover goes on the Background layer at order 2; every other type goes on Detail.
		if (me.Type == "Rocks" || me.Type == "Lilypads" || me.Type == "Flowers_Yellow" || me.Type == "Flowers_Red" || me.Type == "Flowers_Blue" || me.Type == "Boletus" || 
		    me.Type == "Amanita" || me.Type.Contains("Remains") || me.Type == "Rubble")
		{
			spriteRenderer.sortingLayerName = "Background";
			spriteRenderer.sortingOrder = 2;
		}
		else
		{
			spriteRenderer.sortingLayerName = "Detail";
			if (me.collision == null)
			{
				spriteRenderer.spriteSortPoint = SpriteSortPoint.Pivot;
			}
		}

		// Trees and stumps are shifted right by a random amount: x is 40–50% of the way from this
		// tile's PosX to the x of tile (X+1, Y+1), so PosX 0 and a neighbour x of 1 give an x
		// between 0.4 and 0.5.
		if (me.Type.EndsWith("Tree") || me.Type == "Stump")
		{
			x = Mathf.Lerp(me.tile.PosX, Geometry.GetLocationCoords(me.tile.X + 1, me.tile.Y + 1).x, UnityEngine.Random.Range(0.4f, 0.5f));
			y = me.tile.PosY;

			// Tree variations 10–13 use static sprites in updateSprite, so only the other
			// variations get an animator.
			if (me.Type == "Tree" && (me.variation < 10 || me.variation > 13))
			{
				spriteAnimator = gameObject.AddComponent<SpriteAnimator>();
				spriteAnimator.animations = AnimationStore.getAnimation(string.Format("{0}_{1}", me.Type, me.variation));
			}
		}
		else
		{
			SpriteAnimator.Animation[] anim;
			if (AnimationStore.tryGetAnimation(me.Type, out anim))
			{
				spriteAnimator = gameObject.AddComponent<SpriteAnimator>();
				spriteAnimator.animations = anim;
			}
		}
		if (me.Type == "Reeds") { y += 0.01f; }
		
		transform.position = new Vector3(x, y, 0);
		// This has to come after the animator is added, because the Tree, Fish, Ducks and Reeds
		// branches call spriteAnimator.Play directly.
		updateSprite(me);

		// For a multi-tile doodad, one revealed tile keeps it fully visible. Otherwise, any
		// unmasked tile greys it, and if every tile is masked the renderer is turned off; an empty
		// collision array also ends up turned off.
		if (me.Type != "Tree" && me.collision != null)
		{
			bool isVisible = false;
			bool isPartVisible = false;

			for (int i = 0; i < me.collision.Length; i++)
			{
				if (World.me.fogManager.IsRevealed(me.collision[i].X, me.collision[i].Y))
				{
					isVisible = true;
					break;
				}
				else if (!World.me.fogManager.IsMasked(me.collision[i].X, me.collision[i].Y))
				{
					isPartVisible = true;
				}
			}

			if (!isVisible) 
			{
				if (isPartVisible) { OnHidden(me); }
				else { spriteRenderer.enabled = false; }
			}
		}
		else
		{
			// A single-tile doodad follows its own tile: masked turns off both renderers, and
			// partially revealed greys it.
			if (World.me.fogManager.IsMasked(me.tile.X, me.tile.Y)) 
			{ 
				spriteRenderer.enabled = false; 
				if (transform.childCount > 0) { transform.GetChild(0).GetComponent<SpriteRenderer>().enabled = false; }
			}
			else if (World.me.fogManager.IsPartiallyRevealed(me.tile.X, me.tile.Y)) { OnHidden(me); }
		}

		if (me.Type == "Lilypads") { gameObject.AddComponent<SwayAnimation>(); }

		// unregister removes these same four handlers.
		me.cbOnDestroyed += unregister;
		me.cbOnDamaged += updateSprite;
		me.cbOnStageChange += updateSprite;
		me.cbSendGraphicsMessage += OnRecieveMessage;
	}

	/// <summary>
	/// Unity carries out Destroy at the end of the frame, so the unsubscribe lines below still run.
	/// </summary>
	void unregister(Doodad me)
	{
		Destroy(gameObject);

		me.cbOnDestroyed -= unregister;
		me.cbOnDamaged -= updateSprite;
		me.cbOnStageChange -= updateSprite;
		me.cbSendGraphicsMessage -= OnRecieveMessage;
	}

	void OnRecieveMessage(Doodad me, string msg)
	{
		// Messages other than these three are ignored.
		switch (msg)
		{
			case "Unmask":
				OnUnmask(me);
				break;
			case "Reveal":
				OnReveal(me);
				break;
			case "Hide":
				OnHidden(me);
				break;
		}
	}

	void OnUnmask(Doodad me)
	{
		spriteRenderer.enabled = true;
		if (transform.childCount > 0) { transform.GetChild(0).GetComponent<SpriteRenderer>().enabled = true; }
		// After unmasking, a tile that is only partially revealed is greyed again.
		if (World.me.fogManager.IsPartiallyRevealed(me.tile.X, me.tile.Y)) { OnHidden(me); }
	}

	void OnReveal(Doodad me)
	{
		spriteRenderer.color = Color.white;
		if (transform.childCount > 0) { transform.GetChild(0).GetComponent<SpriteRenderer>().color = Color.white; }
	}

	void OnHidden(Doodad me)
	{
		// Greying is skipped if the doodad's own tile or any of its collision tiles is revealed,
		// so a multi-tile doodad with one revealed tile stays white.
		if (World.me.fogManager.IsRevealed(me.tile.X, me.tile.Y)) { return; }

		if (me.Type  != "Tree" && me.collision != null)
		{
			for(int i = 0; i < me.collision.Length; i++) 
			{
				if (World.me.fogManager.IsRevealed(me.collision[i].X, me.collision[i].Y)) { return; }
			}
		}

		spriteRenderer.color = Color.gray;
		if (transform.childCount > 0) { transform.GetChild(0).GetComponent<SpriteRenderer>().color = Color.gray; }
	}

	void updateSprite(Doodad me)
	{
		if (me.Type == "PathBlocker")
		{
			spriteRenderer.sprite = SpriteStore.getSprite("PathBlocker");
		}
		else if (me.Type == "Tree")
		{
			if (me.variation >= 10 && me.variation <= 13)
			{
				// For example, variation 11 at stage 2 loads "Tree_11-2".
				spriteRenderer.sprite = SpriteStore.getSprite(string.Format("Tree_{0}-{1}", me.variation, me.stage));
			}
			else
			{
				spriteAnimator.Play(me.stage.ToString(), true);
			}
		}
		else if (me.Type == "Fish" || me.Type == "Ducks" || me.Type == "Reeds")
		{
			spriteAnimator.Play(me.variation.ToString(), true);
		}
		else if (me.IsMountain()) 
		{
			if (me.ore == Ware.NONE)
			{
				spriteRenderer.sprite = SpriteStore.getSprite(string.Format("{0}_{1}", me.Type, me.variation));
			}
			else 
			{
				spriteRenderer.sprite = SpriteStore.getSprite(string.Format("{0}_{1}_{2}", me.Type, me.ore, me.variation));
			}
			
		}
		else if (me.Type == "Grain" || me.Type == "Flax")
		{
			// Stage 0 shows a static sprite and stage 1 plays animation "0", both on Background.
			// Later stages move to Detail and add a front layer only once: stage 2 plays "1"
			// behind and "3" in front, and higher stages play "2" and "4".
			if (me.stage == 0)
			{
				spriteRenderer.sprite = SpriteStore.getSprite(me.Type + "_0");
				spriteRenderer.sortingLayerName = "Background";
				spriteRenderer.sortingOrder = 2;
			}
			else if (me.stage == 1) 
			{
				spriteRenderer.sortingLayerName = "Background";
				spriteRenderer.sortingOrder = 2;
				spriteAnimator.Play((me.stage - 1).ToString(), true);
			}
			else 
			{
				if (transform.childCount == 0) 
				{
					spriteRenderer.sortingLayerName = "Detail";
					spriteRenderer.sortingOrder = 0;
					GameObject go = new GameObject("FrontLayer");
					SpriteRenderer frontLayer = go.AddComponent<SpriteRenderer>();
					frontLayer.sortingLayerName = "Detail";
					frontLayer.sortingOrder = 0;
					go.transform.SetParent(transform);
					go.transform.position = transform.position;
					SpriteAnimator anim = go.AddComponent<SpriteAnimator>();
					anim.animations = AnimationStore.getAnimation(me.Type);
					anim.Play(me.stage == 2 ? "3" : "4", true);

					// The new front layer copies the tile's current fog state, because fog
					// messages sent earlier never reached it.
					if (World.me.fogManager.IsMasked(me.tile.X, me.tile.Y)) { frontLayer.enabled = false; }
					else if (World.me.fogManager.IsPartiallyRevealed(me.tile.X, me.tile.Y)) { frontLayer.color = Color.gray; }
				}
				else 
				{
					// GetComponentsInChildren lists this object's own animator first, so index 1
					// is the front layer's animator.
					GetComponentsInChildren<SpriteAnimator>()[1].Play("4", true);
				}

				spriteAnimator.Play(me.stage == 2 ? "1" : "2", true);
			}
		}
		else
		{
			int index;
			if (me.Type == "Stone") { index = me.available + me.reserved; }
			else if(Doodad.IsGrowing(me.Type)) { index = me.stage; }
			else 
			{ 
				index = me.variation; 
				// Stump variations 10–13 map down by 6, so variation 12 uses index 6.
				if (me.Type == "Stump" && me.variation >= 10 && me.variation <= 13) { index -= 6; }
			}

			Sprite tempSprite;
			// Three names are tried in order, "Type_index", plain "Type", then
			// "Type-variation_index", and the first hit wins; a Stone with 3 available and 1
			// reserved tries "Stone_4" first. If none is found, the error is logged and the old
			// sprite stays.
			if (SpriteStore.tryGetSprite(string.Format("{0}_{1}", me.Type, index), out tempSprite) || SpriteStore.tryGetSprite(me.Type, out tempSprite) || 
				SpriteStore.tryGetSprite(string.Format("{0}-{1}_{2}", me.Type, me.variation, index), out tempSprite))
			{
				spriteRenderer.sprite = tempSprite;
				return;
			}

			Debug.LogError(string.Format("{0}_{1} is an invalid doodad sprite", me.Type, index));
		}
	}
}
