// The prefab "HandPrefabs/HandEditorPrefab" (HandEditor) that the Game scene instantiates in edit mode.
using UnityEngine;

public static class EditorPrefab
{
	public static void Register()
	{
	}
}
