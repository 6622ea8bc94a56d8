/// <summary>
/// Order class used for training a unit using orders.
/// </summary>
public class Order_TrainUnit : BaseBuildingOrder
{
    string ut;
    bool heldShift;

    public Order_TrainUnit(int executionTick, int factionId, Building building, string ut, bool heldShift) : base(executionTick, factionId, building)
    {
        this.ut = ut;
        this.heldShift = heldShift;
    }

    protected override void Process()
    {
        if(building.TryGetComponent(out UnitTrainer trainer))
        {
            // With heldShift and a class other than Fleshworks, the unit is trained directly, and
            // it is skipped if CanTrain refuses.
            if (heldShift && building.classification != BuildingClass.Fleshworks)
            {
                if (trainer.CanTrain(ut, true))
                {
                    trainer.TrainUnit(ut, true);
                }
            }

            else
            {
                // All other cases, Fleshworks with heldShift included, add the unit type to the
                // queue.
                trainer.EnqueUnit(ut);
            }
        }
    }
}
