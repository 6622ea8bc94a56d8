/// <summary>
/// Order class for toggling a button on a building.
/// </summary>
public class Order_ToggleBuildingButton : BaseBuildingOrder
{
    /// <summary>
    /// Selects the action: 0 toggles disabled, 1 toggles the ware-disable state, 2 toggles training
    /// repeat and 3 toggles priority; other values do nothing.
    /// </summary>
    byte whichButton;

    public Order_ToggleBuildingButton(int executionTick, int factionId, Building building, byte whichButton) : base(executionTick, factionId, building)
    {
        this.whichButton = whichButton;
    }

    protected override void Process()
    {
        if (whichButton == 0)
        {
            building.disabled = !building.disabled;

            // disable button.
            if (building.disabled)
            {
                if (building.inhabitantType != null)
                {
                    // Loops on index 0 until HowManyInhabitants reports zero, evicting every
                    // worker of a disabled building.
                    while (building.HowManyInhabitants() > 0)
                    {
                        building.Inhabitant(0).AbandonWorkplace();
                    }
                }
            }
        }

        else if (whichButton == 1)
        {
            // Only classes up to Storehouse, and shops, have their wares toggled.
            if (building.classification <= BuildingClass.Storehouse || building.classification == BuildingClass.Shop)
            {
                // If any ware is enabled, all of them become disabled; only when every ware is
                // already disabled are all re-enabled. For example, two enabled wares and one
                // disabled ware give all three disabled.
                bool isDisabled = false;

                building.IterateOverWares((w, info) =>
                {
                    if(!info.isDisabled)
                        isDisabled = true;
                });

                building.IterateOverWares((w, info) => info.isDisabled = isDisabled);
            }
        }

        else if (whichButton == 2)
        {
            if (building.TryGetComponent(out UnitTrainer trainer))
            {
                trainer.repeat = !trainer.repeat;
            }
        }

        else if(whichButton == 3)
        {
            building.priority = !building.priority;
        }
    }
}
