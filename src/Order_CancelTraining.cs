/// <summary>
/// Building order that removes the entry at queuePosition from the building's training queue;
/// buildings without a UnitTrainer component are left unchanged.
/// </summary>
public class Order_CancelTraining : BaseBuildingOrder
{
    int queuePosition;

    public Order_CancelTraining(int executionTick, int factionId, Building building, int queuePosition) : base(executionTick, factionId, building)
    {
        this.queuePosition = queuePosition;
    }

    protected override void Process()
    {
        if(building.TryGetComponent(out UnitTrainer trainer))
        {
            trainer.RemoveUnitFromQueue(queuePosition);
        }
    }
}
