/*
 * Groups connected road tiles into networks, and each tile's roadNetwork points back to the
 * network that lists it. The constructor flood-fills from an origin and takes in any existing
 * network it touches. Merge, Absorb and ExtractTiles move tiles between networks. The SplitAt
 * methods break a network up and build new ones from the parts that remain connected. A network
 * whose tiles were taken is left with a null list, so Count, AssignTile and SplitAt on it then
 * throw.
 */
using System.Collections.Generic;
using UnityEngine;

public class RoadNetwork
{
	/// <summary>
	/// Every tile here should have roadNetwork set to this network.
	/// </summary>
	private List<Tile> tiles;
	public Color colorId;

	public RoadNetwork(Tile origin)
	{
		colorId = new Color(UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f), 0.75f);
		tiles = new List<Tile>();
		
		Queue<Tile> queue = new Queue<Tile>();
		queue.Enqueue(origin);

		Tile current = null;
		Tile[] neighbours = null;

		while (queue.Count > 0)
		{
			current = queue.Dequeue();
			// The tile is claimed as it is dequeued. Tiles already in the queue or the list are
			// not queued again.
			current.roadNetwork = this;
			tiles.Add(current);

			neighbours = current.GetNeighbours(false);
			for(int i = 0; i < neighbours.Length; i++)
			{
				if(neighbours[i] != null && neighbours[i].IsRoad() && !queue.Contains(neighbours[i]) && !tiles.Contains(neighbours[i]))
				{
					if (neighbours[i].roadNetwork != null)
					{
						// A touched network hands all its tiles to this one. They are not queued,
						// so the fill does not walk through them again.
						neighbours[i].roadNetwork.Absorb(this, tiles);
					}
					else
					{
						queue.Enqueue(neighbours[i]);
					}
				}
			}

		}
	}

	public void Merge(List<RoadNetwork> networksToMerge)
	{
		for(int i = 0; i < networksToMerge.Count; i++)
		{
			// Passing this network in the list is allowed and does nothing.
			if(networksToMerge[i]!= this)
			{
				List<Tile> tilesToAdd = networksToMerge[i].ExtractTiles();
				while (tilesToAdd.Count > 0)
				{
					Tile t = tilesToAdd[0];
					tilesToAdd.RemoveAt(0);
					t.roadNetwork = this;
					tiles.Add(t);
				}
			}
		}
	}

	public List<Tile> ExtractTiles()
	{
		// The list is returned as is, with every tile's link cleared, and this network no longer
		// holds a list.
		List<Tile> cache = tiles;
		for(int i = 0; i < cache.Count; i++)
		{
			cache[i].roadNetwork = null;
		}
		tiles = null;
		return cache;
	}

	public void Absorb(RoadNetwork otherNetwork, List<Tile> otherTiles)
	{
		// Every tile is relinked to the other network and appended to otherTiles. This network is
		// left with no list.
		while (tiles.Count > 0)
		{
			Tile t = tiles[0];
			tiles.RemoveAt(0);
			t.roadNetwork = otherNetwork;
			otherTiles.Add(t);
		}
		tiles = null;
	}

	public void SplitAt(Tile tile)
	{
		// The removed tile is unlinked first, so it does not count as a networked neighbour below.
		tile.roadNetwork = null;

		Tile[] neighbours = tile.GetNeighbours(false);
		byte count = 0;
		for(int i = 0; i < neighbours.Length; i++)
		{
			if(neighbours[i]?.roadNetwork != null)
			{
				count += 1;
			}
		}

		// With no networked neighbour, only the tile's link is cleared.
		if(count == 0)
		{
			return;
		}
		else if(count == 1)
		{
			// With one networked neighbour, the rest stays connected, so only the tile is dropped
			// from the list.
			tiles.Remove(tile);
			return;
		}

		// With two or more networked neighbours, the road may have split, so every tile is
		// unlinked.
		for(int i = 0; i < tiles.Count; i++)
		{
			tiles[i].roadNetwork = null;
		}

		for(int i = 0; i < neighbours.Length; i++)
		{
			// A neighbour already reached by an earlier new network is skipped, so each connected
			// part gets one network.
			if(neighbours[i] != null && neighbours[i].IsRoad() && neighbours[i].roadNetwork == null)
			{
				new RoadNetwork(neighbours[i]);
			}
		}

		tiles = null;
	}

	public void SplitAt(Building building)
	{
		for (int i = 0; i < tiles.Count; i++)
		{
			tiles[i].roadNetwork = null;
		}

		// Every remaining road tile starts a new network unless one built earlier in this loop
		// already claimed it. Tiles that are no longer roads are left without a network.
		for (int i = 0; i < tiles.Count; i++)
		{
			if (tiles[i].roadNetwork == null && tiles[i].IsRoad())
			{
				new RoadNetwork(tiles[i]);
			}
		}

		tiles = null;
	}

	public void AssignTile(Tile t)
	{
		// The tile is added without checking links to other networks or merging them.
		tiles.Add(t);
		t.roadNetwork = this;
	}

	public int Count()
	{
		return tiles.Count;
	}
}
