/*
 * Makes an object drift around its starting point, picking a new random target every unit of
 * scaled time and stepping toward it every 0.2.
 */
using UnityEngine;

public class SwayAnimation : MonoBehaviour
{
	Vector3 originalPos;
	Vector3 lastPos;
	Vector3 targetPos;

	float progress = 0;
	float timer;

	void Start()
	{
		originalPos = transform.position;
		GenerateTargetPos();
	}

	void Update()
	{
		progress += Time.deltaTime * World.me.localSpeed;
		timer -= Time.deltaTime * World.me.localSpeed;

		if (timer <= 0) 
		{
			timer += 0.2f;
			transform.position = Vector3.MoveTowards(lastPos, targetPos, progress / 35f);
		}

		if (progress >= 1)
		{
			progress -= 1;
			GenerateTargetPos();
		}
	}

	void GenerateTargetPos()
	{
		lastPos = transform.position;
		// Integer Random.Range excludes 2, so the x offset is -0.1, 0 or 0.1; y varies within
		// ±0.05, and z is 0.
		targetPos = new Vector3(originalPos.x + Random.Range(-1, 2) / 10f, originalPos.y + Random.Range(-0.05f, 0.05f));
	}
}
