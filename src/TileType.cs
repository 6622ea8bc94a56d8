/// <summary>
/// Tile kinds in bands of ten; unset members count on from the previous one, so Swamp is 62.
/// </summary>
public enum TileType
{
	Empty, //== 0
	
	Dirt = 10,
	CrackedDirt, //== 11
	
	GrassyDirt = 20, //== 20
	SandyGrass, // == 21
	SnowyDirt,
	
	Grass = 30, //== 30
	PineNeedles, // == 31
	Marshland,
	Shallows,
	
	Sand = 40,
	
	Snow = 50,
	
	ShallowWater = 60,
	DeepWater, // 61
	Swamp,
	
	Ice = 70,
	
	Lava = 80,
	
	Wooden_Bridge_1 = 81,
	Wooden_Bridge_2,
	Stone_Bridge_1,
	Stone_Bridge_2
}
