// Stand-in for the SteamManager script (Steamworks.NET's Unity helper): starts the Steam stand-in and runs its callbacks each frame.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
	static SteamManager instance;

	/// <summary>True once SteamAPI.Init succeeded; it stays true across scene loads.</summary>
	public static bool Initialized { get; private set; }

	void Awake()
	{
		// A second SteamManager (say, from a reloaded scene) leaves the work to the live one.
		if (instance != null && instance != this) return;
		instance = this;
		// Kept across scene loads, so callbacks keep coming in the game scene too.
		DontDestroyOnLoad(gameObject);
		if (!Initialized) Initialized = SteamAPI.Init();
	}

	void Update()
	{
		if (instance == null) instance = this;
		if (instance == this && Initialized) SteamAPI.RunCallbacks();
	}

	void OnDestroy()
	{
		if (instance == this) instance = null;
	}
}
