/// <summary>
/// Sets a building's worker slots, clamped to the range 1 to MaxInhabitants; with val 5 and a
/// maximum of 3 it stores 3. The inhabitant at index val is then told to abandon the workplace, up
/// to ten times, stopping once none is left there.
/// </summary>
public class Order_SetWorkerSlots : BaseBuildingOrder
{
    int val;

    public Order_SetWorkerSlots(int executionTick, int factionId, Building building, int val) : base(executionTick, factionId, building)
    {
        this.val = val;
    }

    protected override void Process()
    {
        int val = UnityEngine.Mathf.Clamp(this.val, 1, building.MaxInhabitants());
        building.maxWorkerSlots = (byte)val;


        for (int i = 0; i < 10; i++)
        {
            // Stop trying, nothing more to command.
            if (!building.TryGetInhabitant(val, out var t))
            {
                break;
            }

            t.AbandonWorkplace();
        }

        building.TriggerStateChange();
    }
}
