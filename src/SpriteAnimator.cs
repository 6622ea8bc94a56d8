using UnityEngine;
using System.Collections;

/// <summary>
/// Plays named sprite sequences in a coroutine and sends per-frame triggers as messages to this
/// GameObject.
/// </summary>
public class SpriteAnimator : MonoBehaviour {

	public SpriteRenderer spriteRenderer;

	/// <summary>
	/// The animations available to this component.
	/// </summary>
	public Animation[] animations;

	/// <summary>
	/// The current animation being played by this component.
	/// </summary>
	public Animation currentAnimation;

	/// <summary>
	/// The current frame the sprite is displaying.
	/// </summary>
	public int currentFrame;

	/// <summary>
	/// Whether or not the current animation should loop.
	/// </summary>
	bool loop;

	/// <summary>
	/// Whether or not the current animation is paused.
	/// </summary>
	public bool paused;

	/// <summary>
	/// Keeps track of whether or not to skip the next frame.
	/// </summary>
	bool skipNextFrame;

	/// <summary>
	/// For animations that loop over more than once this lets the animation know when it is finished with
	/// the designated amount of times to loop over.
	/// </summary>
	bool finishedLoopOver;

	/// <summary>
	/// For animations that loop over more than once this keeps count of how many times the animation has looped over.
	/// </summary>
	byte loopOverCount;

	/// <summary>
	/// The speed to animate at. 1 is normal.
	/// </summary>
	public float speed = 1f;

	/// <summary>
	/// An animation class.
	/// </summary>
	public class Animation {

		/// <summary>
		/// The name of this animation.
		/// </summary>
		public string name;

		/// <summary>
		/// The frames per second to use when animating.
		/// </summary>
		public float fps;

		/// <summary>
		/// The frames of this animation.
		/// </summary>
		public Sprite[] frames;

		/// <summary>
		/// The events associated with this animation.
		/// </summary>
		public AnimationTrigger[] triggers;

		/// <summary>
		/// Initializes a new instance of the <see cref="SpriteAnimator+Animation"/> class.
		/// </summary>
		/// <param name="name">The name of this animation.</param>
		/// <param name="fps">The frames per second to use when animating.</param>
		/// <param name="frames">The frames of this animation.</param>
		/// <param name="triggers">The events of this animation.</param>
		public Animation(string name, float fps, Sprite[] frames, AnimationTrigger[] triggers) {
			this.name = name;
			this.fps = fps;
			this.frames = frames;
			this.triggers = triggers;
		}
	}

	/// <summary>
	/// An animation trigger class.
	/// </summary>
	public class AnimationTrigger {

		/// <summary>
		/// The name of this trigger.
		/// </summary>
		public string name;

		/// <summary>
		/// The frame to fire this trigger.
		/// </summary>
		public int frame;

		/// <summary>
		/// The parameter to pass to the function bound to this trigger.
		/// </summary>
		public int parameter;

		/// <summary>
		/// Initializes a new instance of the <see cref="SpriteAnimator+AnimationTrigger"/> class.
		/// </summary>
		/// <param name="name">The name of this trigger.</param>
		/// <param name="frame">The frame to fire this trigger.</param>
		/// <param name="parameter">The parameter to pass to the function bound to this trigger.</param>
		public AnimationTrigger(string name, int frame, int parameter = 0) {
			this.name = name;
			this.frame = frame;
			this.parameter = parameter;
		}
	}

	void Awake () {
		if (!spriteRenderer){
			spriteRenderer = GetComponent<SpriteRenderer>();
		}
	}

	/// <summary>
	/// Clearing currentAnimation lets Play start the same animation again after the object is
	/// re-enabled.
	/// </summary>
	private void OnDisable() {
		StopAllCoroutines();
		paused = false;
		currentAnimation = null;
	}

	/// <summary>
	/// Plays the specified animation.
	/// </summary>
	/// <param name="name">The name of the animation to play.</param>
	/// <param name="loop">Whether or not to loop the animation.</param>
	/// <param name="startFrame">The frame to start the animation at.</param>
	public void Play(string name = "default", bool loop = true, int startFrame = 0) {
		Animation anim = GetAnimation(name);
		if(anim != null) {
			if(anim.frames.Length == 0) {
				Debug.LogError(anim.name + " has 0 frames!");
				return;
			}
			//Don't play the same animation that is already playing.
			if(anim != currentAnimation) {
				// Only a different animation restarts playback. Calling Play each frame with the
				// current one changes nothing, including loop and startFrame.
				StopAllCoroutines();
				paused = false;
				this.loop = loop;
				finishedLoopOver = false;
				loopOverCount = 0;
				currentAnimation = anim;
				skipNextFrame = false;
				// startFrame must be a valid index into frames, because it is not range-checked.
				currentFrame = startFrame;
				spriteRenderer.sprite = currentAnimation.frames[currentFrame];
				// Triggers on the start frame fire here, because the coroutine fires them only for
				// frames it advances to.
				FireTriggers();
				StartCoroutine(PlayAnimation());
			}
		}else if(Debug.isDebugBuild) {
			Debug.LogWarning(gameObject.name + " could not find animation: " + name);
		}
	}

	/// <summary>
	/// Gets the animation by the specified name.
	/// </summary>
	/// <returns>The animation.</returns>
	/// <param name="name">The name of the animation to retrieve.</param>
	public Animation GetAnimation(string name) {
		if(animations == null) {
			return null;
		}
		for(int i = 0; i < animations.Length; i++) {
			if(animations[i].name == name) {
				return animations[i];
			}
		}
		return null;
	}

	/// <summary>
	/// The main animation logic.
	/// </summary>
	IEnumerator PlayAnimation() {
		if(currentAnimation == null) {
			yield return null;
		}
		float timer = 0.0f;
		float delay = 1.0f/currentAnimation.fps;
		while(loop || currentFrame < currentAnimation.frames.Length-1) {
			if(currentAnimation == null) {
				break;
			}
			if(!paused && !World.me.paused) {
				while(timer < delay) {
					// The rate scales with both the world speed and this component's speed. If
					// either is 0, the animation stalls.
					timer += Time.deltaTime * World.me.localSpeed * speed;
					yield return null;
				}
				// Each whole delay in the timer advances one frame, so a slow frame catches up.
				// With delay 0.1 and timer 0.25, two frames advance and 0.05 carries over.
				while(timer >= delay && (loop || currentFrame < currentAnimation.frames.Length-1)) {
					timer -= delay;
					// A pending skip uses up one frame step without changing the sprite.
					if(skipNextFrame)
						skipNextFrame = false;
					else
						NextFrame();
				}
			}else{
				yield return null;
			}
		}
		// This is reached only by a non-looping animation on its last frame. Clearing it lets Play
		// replay that animation.
		currentAnimation = null;
	}

	/// <summary>
	/// Moves the animation to the next frame.
	/// </summary>
	void NextFrame() {
		currentFrame++;
		if(currentFrame >= currentAnimation.frames.Length) {
			if(loop) {
				// Wrapping clears finishedLoopOver so LoopOver triggers repeat their count on
				// every cycle.
				finishedLoopOver = false;
				currentFrame = 0;
			}
			else{
				currentFrame = currentAnimation.frames.Length-1;
			}
		}
		// Triggers run before the sprite is set, so a LoopOver jump back to frame 0 is what gets
		// drawn.
		FireTriggers();
		spriteRenderer.sprite = currentAnimation.frames[currentFrame];
	}

	/// <summary>
	/// Fires triggers on this animation if the current frame matches the trigger frame.
	/// </summary>
	void FireTriggers() {
		if(currentAnimation.triggers == null) {
			return;
		}
		foreach(AnimationTrigger trigger in currentAnimation.triggers) {
			if(trigger.frame == currentFrame) {
				switch(trigger.name) {
					case "LoopOver":
						LoopOver(trigger.parameter);
						break;
					default:
						// Only these four names receive the parameter, and any other name is sent
						// without one. Unity logs an error when no component here has the method.
						if(trigger.name == "PlaySound" || trigger.name == "PauseFor" || trigger.name == "Event"
							|| trigger.name == "ChangeSortingOrder") {
							gameObject.SendMessage(trigger.name, trigger.parameter);
							break; //send it a message that accepts a parameter
						}
						gameObject.SendMessage(trigger.name);
						break; //send it a message that doesn't accept any parameters
				}
			}
		}
	}

	/// <summary>
	/// Determines if this animation is set to loop.
	/// </summary>
	/// <value><c>true</c> if this instance is looping; otherwise, <c>false</c>.</value>
	public bool isLooping{
		get{
			return loop;
		}
	}

	/// <summary>
	/// Randomly decides whether to skip the next frame.
	/// </summary>
	void SkipFrame() {
		// The int overload of Random.Range excludes 3, so the chance is 1 in 3. A trigger named
		// SkipFrame reaches this through SendMessage.
		if(Random.Range(0, 3) == 0) {
			skipNextFrame = true;
		}
	}

	/// <summary>
	/// For animation that loop over more than once this determines
	/// whether or not to finish the loop.
	/// </summary>
	/// <param name="loopOverCount">The designated amount of times to loop over.</param>
	void LoopOver(int loopOverCount) {
		// With parameter 3, the frames up to the trigger play four times: three jumps back to
		// frame 0, then the trigger lets playback pass.
		if(this.loopOverCount == 0) {
			if(finishedLoopOver) {
				return;
			}
			else{
				this.loopOverCount = (byte)(loopOverCount - 1);
				finishedLoopOver = this.loopOverCount == 0;
			}
		}
		else{
			this.loopOverCount--;
			if(this.loopOverCount == 0) {
				finishedLoopOver = true;
			}
		}
		currentFrame = 0;
	}
}
