/*
 * Groups the tiles of a body of water with the fish doodads found on them when it is built;
 * amountOfFish sums their available units.
 */
using System.Collections.Generic;
using UnityEngine;

public class Lake
{
	public List<Tile> tiles;
	public List<Doodad> fish;
	private bool sea;

	public int amountOfFish
	{
		get
		{
			int amount = 0;
			for (int i = 0; i < fish.Count; i++)
			{
				amount += fish[i].available;
			}

			return amount;
		}
	}

	/// <summary>
	/// The fish list is a snapshot; fish added to these tiles later are not included.
	/// </summary>
	public Lake(List<Tile> tiles, bool sea)
	{
		this.tiles = tiles;
		this.sea = sea;

		fish = new List<Doodad>();
		for (int i = 0; i < tiles.Count; i++)
		{
			if (tiles[i].doodad?.Type == "Fish")
			{
				fish.Add(tiles[i].doodad);
			}
		}
	}

	public bool IsSea()
	{
		return sea;
	}
}
