/*
 * Pulses this object's scale between about 0.8 and 1.0 for four seconds, fades it out over the
 * last half second, then despawns its parent through SimplePool; OnDisable restores the start
 * values so a reused instance plays the same pulse.
 */
using UnityEngine;
using UnityEngine.UI;

public class PingMain : MonoBehaviour {

	[SerializeField]
	Image image;

	private float currDirection = -0.33f;
	private float progress = 1f;
	private float acceleration = 2f;
	private float timer = 4f;

	void OnDisable(){
		timer = 4f;
		currDirection = -0.33f;
		progress = 1f;
		acceleration = 2f;
	}

	void Update(){
		progress += Time.deltaTime * currDirection * acceleration;
		transform.localScale = new Vector3(progress, progress);
		if (acceleration > 1.0f){
			acceleration -= 0.05f;
		}
		if(progress <= 0.80f || progress >= 1.0f) {
			if(currDirection > 0){
				currDirection = -0.33f;
			}else{
				currDirection = 0.33f;
			}
			acceleration = 2;
		}
		timer -= Time.deltaTime;
		if(timer <= 0.5f){
			// Alpha is timer*2, so 0.25 s left gives 0.5.
			image.color = new Color(image.color.r, image.color.g, image.color.b, timer*2);
			if(timer <= 0){
				SimplePool.Despawn(transform.parent.gameObject);
			}
		}
	}
}
