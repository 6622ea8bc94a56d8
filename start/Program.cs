// The start: does the Unity player's part (registers the scenes and prefabs, loads scene 0, runs frames) and reads
// what the player does as typed lines on standard input, one command a line, until end of input or Application.Quit.
using System;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		Builders.RegisterAll();
		Player.Boot(typeof(World).Assembly);
		var hands = new Hands(Console.Out);
		Player.Frame();
		string line;
		while (!Player.QuitRequested && (line = Console.ReadLine()) != null)
			hands.Do(line);
		return 0;
	}
}
