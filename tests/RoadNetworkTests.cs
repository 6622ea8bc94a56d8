/*
 * Tests of how road tiles group into networks. Each test turns chosen cells into bridge tiles,
 * which count as road, then builds, merges or splits RoadNetwork objects. It checks the outcome
 * through Count and through each tile's roadNetwork reference. The tests expect a network to
 * spread from its seed tile only across side-by-side neighbours, and to take over any network it
 * touches.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class RoadNetworkTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test starts on its own fresh
    /// world.
    /// </summary>
    readonly World world = Defines.MakeWorld();

    /// Bridges are road tiles whatever stands on them.
    List<Tile> Road(params (int x, int y)[] cells)
        => cells.Select(c => { Tile t = world.GetTile(c.x, c.y); t.Type = TileType.Wooden_Bridge_1; return t; }).ToList();

    [Fact]
    public void ANetworkHoldsTheRoadTilesJoinedSideBySide()
    {
        List<Tile> joined = Road((2, 2), (3, 2), (3, 3), (3, 4));
        // (4,5) touches (3,4) only at a corner, so the test expects corner contact not to join
        // tiles into a network.
        List<Tile> apart = Road((4, 5), (6, 6)); // diagonal to (3,4), and away

        RoadNetwork net = new RoadNetwork(joined[0]);

        Assert.Equal(4, net.Count());
        Assert.All(joined, t => Assert.Same(net, t.roadNetwork));
        Assert.All(apart, t => Assert.Null(t.roadNetwork));
    }

    [Fact]
    public void ANewNetworkTakesInTheNetworkItMeets()
    {
        List<Tile> old = Road((5, 5), (5, 6));
        // The first network is not kept; the test expects the second network to claim its tiles.
        new RoadNetwork(old[0]);
        List<Tile> more = Road((5, 3), (5, 4));

        RoadNetwork net = new RoadNetwork(more[0]);

        Assert.Equal(4, net.Count());
        Assert.All(old.Concat(more), t => Assert.Same(net, t.roadNetwork));
    }

    [Fact]
    public void MergeTakesTheOtherNetworksTilesOutOfThemIntoThisOne()
    {
        // As World.CreateRoadNetworkAt does for a road laid between two networks.
        List<Tile> left = Road((1, 1), (2, 1), (3, 1));
        List<Tile> right = Road((5, 1));
        RoadNetwork big = new RoadNetwork(left[0]), small = new RoadNetwork(right[0]);
        // The bridge tile is laid after both networks exist, so no network holds it until
        // AssignTile is called.
        Tile between = Road((4, 1))[0];

        big.AssignTile(between);
        // The list also holds big itself, and big's own tiles must stay where they are.
        big.Merge(new List<RoadNetwork> { big, small });

        Assert.Equal(5, big.Count());
        Assert.All(left.Concat(right).Append(between), t => Assert.Same(big, t.roadNetwork));
    }

    [Fact]
    public void RemovingARoadTileSplitsTheNetworkOnlyWhereItJoinedTwoParts()
    {
        List<Tile> road = Road((1, 1), (2, 1), (3, 1), (4, 1), (5, 1));
        RoadNetwork net = new RoadNetwork(road[0]);

        // The tile stops being road before SplitAt is called on it.
        road[4].Type = TileType.GrassyDirt; // an end
        net.SplitAt(road[4]);
        Assert.Equal(4, net.Count());
        Assert.Null(road[4].roadNetwork);

        road[1].Type = TileType.GrassyDirt; // the middle
        net.SplitAt(road[1]);
        Assert.Null(road[1].roadNetwork);
        Assert.NotNull(road[0].roadNetwork);
        // Taking out (2,1) leaves (1,1) on its own and (3,1),(4,1) as a pair: two networks, of
        // sizes 1 and 2.
        Assert.NotSame(road[0].roadNetwork, road[2].roadNetwork);
        Assert.Same(road[2].roadNetwork, road[3].roadNetwork);
        Assert.Equal(1, road[0].roadNetwork.Count());
        Assert.Equal(2, road[2].roadNetwork.Count());
    }
}
