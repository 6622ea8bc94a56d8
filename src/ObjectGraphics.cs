/*
 * Holds an object's renderer, animator and audio source, and can pause the animator for a timed
 * span through World.me.cbUpdate.
 */
using UnityEngine;

public class ObjectGraphics : MonoBehaviour
{
	public SpriteRenderer spriteRenderer;
	public SpriteAnimator spriteAnimator;
	public AudioSource audioSource;

	float timer = 0;

	protected virtual void OnDestroy()
	{
		spriteAnimator = null;
		spriteRenderer = null;
		audioSource = null;
	}

	void PauseFor(int s)
	{
		// Subscribes only when no pause is running, so repeated calls just extend the timer; s
		// counts twentieths of a second, so 10 adds 0.5.
		if (timer <= 0 && s > 0) { World.me.cbUpdate += UpdatePause; }
		timer += s / 20f;
		spriteAnimator.paused = true;
	}

	void UpdatePause(float time)
	{
		// OnDestroy clears spriteAnimator, so a pending pause unsubscribes itself here.
		if (spriteAnimator == null)
		{
			World.me.cbUpdate -= UpdatePause;
			return;
		}

		timer -= time;

		if (timer <= 0)
		{
			spriteAnimator.paused = false;
			World.me.cbUpdate -= UpdatePause;
		}
	}

	public virtual void PlaySound(int i)
	{
		AudioClip clip;
		if (SoundStore.allSfx.TryGetValue(gameObject.name, out clip)) { audioSource.PlayOneShot(clip); }
	}
}
