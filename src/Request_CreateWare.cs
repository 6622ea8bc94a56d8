/// <summary>
/// Adds value units of a ware to a building that is still on its tile with hitpoints left.
/// </summary>
public class Request_CreateWare : BaseBuildingRequest
{
    Ware ware;
    short value;
    public Request_CreateWare(int executionTick, Building b, Ware ware, short value) : base(executionTick, b)
    {
        this.ware = ware;
        this.value = value;
    }

    protected override void Process()
    {
        b.AddWare(ware, value);
    }
}
