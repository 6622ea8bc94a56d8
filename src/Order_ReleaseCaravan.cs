/// <summary>
/// Sends a loaded caravan from a building toward the building at its rally point. Processing
/// requires inhabitant 0 to have a Transporter that carries something. That unit leaves for the
/// rally building's tile and is removed as an inhabitant. A new caravan unit, named after the
/// faction's civilization, then takes its place.
/// </summary>
public class Order_ReleaseCaravan : BaseBuildingOrder
{
    public Order_ReleaseCaravan(int executionTick, int factionId, Building building) : base(executionTick, factionId, building)
    {
    }

    protected override bool CanBeProcessed()
    {
        if(!base.CanBeProcessed())
        {
            return false;
        }

        else
        {
            Building rallyPoint = building.RallyPoint.building;

            // The rally point must be a different building whose class is at most Storehouse.
            return rallyPoint != null && rallyPoint != building && !(rallyPoint.classification > BuildingClass.Storehouse);
        }
    }

    protected override void Process()
    {
        Building rallyPoint = building.RallyPoint.building;

        if(building.TryGetInhabitant(0, out Unit u) && u.TryGetComponent<Transporter>(out var transporter) && transporter.TotalAmount() > 0)
        {
            u.MoveTo(rallyPoint.tile);
            building.RemoveInhabitant(u);
            building.AddInhabitant(global::World.me.CreateUnit(building.Faction, building.Faction.civilization + "_Caravan", building.tile, 0, null));
        }
    }
}
