/*
 * Orders units to attack one target. Processing is skipped when the target is missing or dead.
 * Units without an attack, and ranged units that are blinded, are dropped; each remaining unit
 * then follows and targets the enemy.
 */
# nullable enable
using System.Collections.Generic;

public class Order_Attack : BaseUnitOrder
{
    Widget? enemy;
    public Order_Attack(int executionTick, int factionId, List<Unit> units, Widget? enemy) : base(executionTick, factionId, units)
    {
        this.enemy = enemy;
    }

    protected override bool CanBeProcessed()
    {
        if (enemy == null || enemy.Hitpoints <= 0 || !base.CanBeProcessed())
        {
            return false;
        }

        Misc.TrimList(units, u => !u.HasAttack() || (u.HasModifier(ModifierType.Blinded) && u.attack.isRanged));

        return units.Count > 0;
    }

    protected override void Process()
    {
        for (int i = 0; i < units.Count; i++)
        {
            units[i].attackMode = AttackOrderMode.FollowEnemy;
            units[i].SetTarget(enemy, true);
            units[i].TriggerOrderCallback();
        }
    }
}
