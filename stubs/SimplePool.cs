// Stand-in for SimplePool (a small object-pool script): reuses despawned copies of a prefab instead of making new ones.
using System.Collections.Generic;
using UnityEngine;

public static class SimplePool
{
	// Keyed by instance id: a destroyed GameObject compares equal to null, so it makes a poor key.
	static readonly Dictionary<int, Stack<GameObject>> idleByPrefab = new Dictionary<int, Stack<GameObject>>();
	static readonly Dictionary<int, int> prefabOfCopy = new Dictionary<int, int>();
	static readonly HashSet<int> idleIds = new HashSet<int>();

	public static GameObject Spawn(GameObject prefab, Vector3 position) => Spawn(prefab, position, Quaternion.identity);

	/// <summary>
	/// An idle copy of the prefab, moved to position and rotation and made active; a new copy when none
	/// is idle (copies destroyed meanwhile, say by a scene load, are passed over).
	/// </summary>
	public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
	{
		int key = prefab.GetInstanceID();
		if (idleByPrefab.TryGetValue(key, out var idle))
		{
			while (idle.Count > 0)
			{
				GameObject go = idle.Pop();
				idleIds.Remove(go.GetInstanceID());
				if (go == null)
				{
					prefabOfCopy.Remove(go.GetInstanceID());
					continue;
				}
				go.transform.position = position;
				go.transform.rotation = rotation;
				go.SetActive(true);
				return go;
			}
		}
		GameObject copy = Object.Instantiate(prefab, position, rotation);
		prefabOfCopy[copy.GetInstanceID()] = key;
		return copy;
	}

	/// <summary>
	/// Deactivates the object and keeps it for the next Spawn of its prefab. An object that Spawn did not
	/// make is only deactivated.
	/// </summary>
	public static void Despawn(GameObject go)
	{
		if (go == null || idleIds.Contains(go.GetInstanceID())) return;
		go.SetActive(false);
		if (prefabOfCopy.TryGetValue(go.GetInstanceID(), out int key))
		{
			idleIds.Add(go.GetInstanceID());
			if (!idleByPrefab.TryGetValue(key, out var idle)) idleByPrefab[key] = idle = new Stack<GameObject>();
			idle.Push(go);
		}
	}
}
