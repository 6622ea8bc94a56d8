/// <summary>
/// Integer x, y pair, given directly or copied from a tile's coordinates.
/// </summary>
public struct Location
{
    public int x;
    public int y;

    public Location(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public Location(Tile t)
    {
        this.x = t.X;
        this.y = t.Y;
    }
}
