/// <summary>
/// Indices into UIController.previews for PreviewTile, in the order Hand uses them: 0 marks a
/// valid tile, 1 an invalid one.
/// </summary>
public static class TileID
{
	public const int Select = 0;
	public const int SelectInvalid = 1;
}
