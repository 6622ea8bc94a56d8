/// <summary>
/// After the base building checks, calls the building's Garrison UnregisterRanged when isRanged is
/// set, or UnregisterMelee otherwise; buildings without a Garrison are left unchanged.
/// </summary>
public class Order_ReleaseSoldier : BaseBuildingOrder
{
    bool isRanged;
    public Order_ReleaseSoldier(int executionTick, int factionId, Building building, bool isRanged) : base(executionTick, factionId, building)
    {
        this.isRanged = isRanged;
    }

    protected override void Process()
    {
        if(building.TryGetComponent(out Garrison garrison))
        {
            if (!isRanged)
            {
                garrison.UnregisterMelee();
            }

            else
            {
                garrison.UnregisterRanged();
            }
        }
    }
}
