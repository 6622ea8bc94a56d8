/*
 * Moves one controllable unit with nonzero speed to a tile, either as a plain move or as an
 * attack-move.
 */
# nullable enable
public class Order_MoveSingleUnit : Order
{
    Unit unit;
    Tile tile;
    bool attackMove;

    public Order_MoveSingleUnit(int executionTick, int factionId, Unit unit, Tile tile, bool attackMove) : base(executionTick, factionId)
    {
        this.unit = unit;
        this.tile = tile;
        this.attackMove = attackMove;
    }

    protected override bool CanBeProcessed()
    {
        // An attack-move is refused while the unit is fighting; a plain move is not.
        return tile != null && unit != null && unit.speed > 0 && !unit.IsUncontrollable()
            && (attackMove == false || unit.State != State.Fighting);
    }

    protected override void Process()
    {
        unit.MoveTo(tile);
        unit.attackMode = attackMove ? AttackOrderMode.AttackMove : AttackOrderMode.Default;
        unit.TriggerOrderCallback();
    }
}
