/*
 * After initialTimer seconds, or at once if it is zero or less, grows the image from nothing to
 * scaleModifier while fading it from opaque to clear, then hides it; the growth slows as
 * acceleration decays 0.03 per frame from 1.2 to about 0.5.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class PingSection : MonoBehaviour {
	//the object which is used for the ping
	[SerializeField]
	Image image;

	public float initialTimer;

	public float scaleModifier;

	private float currTimer;

	private void OnEnable () {
		currTimer = initialTimer;
		if(currTimer <= 0) {
			StartCoroutine("ProgressPing");
		}
	}

	//to cancel active coroutines
	private void OnDisable () {
		StopAllCoroutines();
	}

	private void Update () {
		// Counting stops once currTimer reaches zero, so the ping starts at most once per enable.
		if(currTimer > 0) {
			currTimer -= Time.deltaTime;
			if(currTimer <= 0) {
				StartCoroutine("ProgressPing");
			}
		}
	}

	IEnumerator ProgressPing() {
		image.enabled = true;
		float progress = 0.0f;
		float acceleration = 1.2f;
		while(progress < 1.0f) {
			image.color = new Color(image.color.r, image.color.g, image.color.b, 1f - progress);
			transform.localScale = new Vector3(progress*scaleModifier, progress*scaleModifier);
			progress += Time.deltaTime * acceleration;
			if(acceleration > 0.5f) {
				acceleration -= 0.03f;
			}
			yield return null;
		}
		image.enabled = false;
	}
}
