/// <summary>
/// Applies a named buff to a living unit as many times as times says, each call with the same
/// duration and interval; times defaults to 1, and 0 adds nothing.
/// </summary>
public class Request_AddBuff : BaseUnitRequest
{
    string buff;
    ushort duration;
    ushort interval;
    byte times;
    public Request_AddBuff(int executionTick, Unit u, string buff, ushort duration, ushort interval, byte times = 1) : base(executionTick, u)
    {
        this.buff = buff;
        this.duration = duration;
        this.interval = interval;
        this.times = times;
    }

    protected override void Process()
    {
        for(byte i = 0; i < times; i++)
        {
            u.AddBuff(buff, duration, interval);
        }
    }
}
