/*
 * Base for orders issued on behalf of a faction. It adds the faction id to the scheduled request
 * and to its text form, for example Order_Move,120,3.
 */
using System;
using Mirror;

public abstract class Order : Request
{
    protected int factionId;

    public Order(int executionTick, int factionId) : base(executionTick)
    {
        this.factionId = factionId;
    }

    public override string ToString()
    {
        return string.Format("{0},{1}", base.ToString(), factionId);
    }

    /// <summary>
    /// Returns the first Hand with authority, or in single player the first Hand found. Returns
    /// null when there is none.
    /// </summary>
    protected Hand GetLocalHand()
    {
        Hand[] h = UnityEngine.Object.FindObjectsOfType<Hand>();
        for (int i = 0; i < h.Length; i++)
        {
            if (h[i].hasAuthority || !World.isMultiplayer)
            {
                return h[i];
            }
        }
        return null;
    }
}
