/// <summary>
/// Sets the world's weather to the stored value when processed.
/// </summary>
public class Request_ChangeWeather : Request
{
    Weather weather;
    public Request_ChangeWeather(int executionTick, Weather weather) : base(executionTick)
    {
        this.weather = weather;
    }

    protected override void Process()
    {
        World.me.Weather = weather;
    }
}
