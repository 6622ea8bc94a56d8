
/// <summary>  
/// Contains information about a faction to be stored in the headers.  
/// </summary>  
[System.Serializable]  
public struct FactionData  
{  
    /// <summary>  
    /// Purely visual coordinates for the flag object.  
    /// </summary>  
    public float x;  
  
    /// <summary>  
    /// Purely visual coordinates for the flag object.  
    /// </summary>  
    public float y;  
  
    /// <summary>
    /// Fields are set through the JSON constructor, whose parameter names must match for loading.
    /// </summary>
    public FactionType type;  
    public MagicSchool magic;  
    public string character;  
    public string name;  
    public string civilization;  
    public int color;  
    /// <summary>
    /// X and Y are integer map coordinates, separate from the float flag position x and y.
    /// </summary>
    public int X;  
    public int Y;  
  
    [Newtonsoft.Json.JsonConstructor]  
    public FactionData(float x, float y, int X, int Y, FactionType type, string civilization, MagicSchool magic, string character, string name, int color)  
    {  
        this.x = x;  
        this.y = y;  
        this.X = X;  
        this.Y = Y;  
        this.type = type;  
        this.civilization = civilization;  
        this.magic = magic;  
        this.character = character;  
        this.name = name;  
        this.color = color;  
    }  
}
