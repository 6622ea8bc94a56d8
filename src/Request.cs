/*
 * Base for actions scheduled for one game tick. TryProcess acts only when the world's tick equals
 * the stored tick: it runs Process if CanBeProcessed agrees. It reports true even when that check
 * fails, so the caller can drop the request.
 */
using UnityEngine;

public abstract class Request
{
    private int executionTick;

    public Request(int executionTick)
    {
        this.executionTick = executionTick;
    }

    public virtual bool TryProcess()
    {
        if (executionTick == World.me.gameTick)
        {
            if (CanBeProcessed())
            {
                Process();
            }
            return true;
        }
        return false;
    }

    protected virtual bool CanBeProcessed()
    {
        return true;
    }

    protected virtual void Process()
    {

    }

    public override string ToString()
    {
        return string.Format("{0},{1}", GetType().Name, executionTick);
    }
}
