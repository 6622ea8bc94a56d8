/*
 * Trains units one at a time from a queue of type names, driven by the world tick. trainingTime
 * counts down from 5600 by an amount based on faction satisfaction and Drill research. When it
 * reaches zero and the building can still pay for and house the unit, the wares are taken and the
 * unit is spawned. Save and the constructor carry the queue, the countdown and the repeat flag
 * through BuildingData.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

public class UnitTrainer : b_Component
{
    public string[] trains;
    private List<string> trainingQueue;
    public bool repeat;
    private int trainingTime;

    public event Action<Building, UnitTrainer, string> cbOnUnitEnqueue;
    public event Action<UnitTrainer> cbOnTick;
    public event Action<Building, UnitTrainer> cbOnUnitTrained;
    public event Action<Building, UnitTrainer> cbOnTrainingCancelled;

    [Preserve]
    public UnitTrainer()
    {
        //Emtpy constructor for deep copy.
    }

    public override b_Component Copy(Building me, BuildingPrototype proto, BuildingData data)
    {
        return new UnitTrainer(me, proto, data);
    }

    private UnitTrainer(Building me, BuildingPrototype proto, BuildingData data)
    {
        this.me = me;
        trains = proto.GetComponent<UnitTrainer>().trains;
        // An initial capacity of 13 is the queue limit checked by EnqueUnit and IsQueueFull.
        trainingQueue = new List<string>(13);

        if (data == null)
        {
            trainingTime = 5600;
        }
        else
        {
            trainingTime = data.trainTime;
            if (data.trainQueue != null) trainingQueue.AddRange(data.trainQueue);
        }

        World.me.cbTick += Tick;
    }

    public override void Destroy()
    {
        me = null;
        World.me.cbTick -= Tick;
    }

    private void Tick(int tickCount)
    {
        if (trainingQueue.Count > 0)
        {
            // An unstarted head entry waits until it is affordable before counting down; at zero,
            // affordability is checked again before payment.
            if (trainingTime == 5600 && !CanTrain(trainingQueue[0])) return;

            if (trainingTime <= 0)
            {
                if (!CanTrain(trainingQueue[0])) return;

                trainingTime = 5600;
                string type = trainingQueue[0];
                trainingQueue.RemoveAt(0);
                TrainUnit(type);
            }
            else
            {
                // The step is at least 1; for example, satisfaction 30 plus Drill level 2 at value
                // 5 gives 20+30+10=60, so about 94 ticks per unit.
                trainingTime -= Mathf.Max(
                    (20 + (me.Faction.averageSatisfaction) + (me.Faction.GetResearchLevel(Research.Drill) * Constants.GetResearchValue(Research.Drill))), 1);
            }
        }

        cbOnTick?.Invoke(this);
    }

    public bool CanTrain(string forType, bool instant = false)
    {
        if (forType == null)
        {
            Debug.LogWarning($"Invalid unit type cannot be trained.");
            return false;
        }
        // A full building blocks training; a MaxInhabitants of 0 means there is no cap.
        if (me.MaxInhabitants() > 0 && me.HowManyInhabitants() >= me.MaxInhabitants()) return false;

        UnitPrototype unit;
        if (Prototypes.unitPrototypes.TryGetValue(forType, out unit))
        {
            foreach (Ware ware in unit.cost.Keys)
            {
                int price = GetPrice(unit.cost, ware);
                // Instant training costs five times the coins.
                if (instant && ware == Ware.Coins) price *= 5;
                if (me.GetWareCount(ware) < price) return false;
            }

            return true;
        }

        return false;
    }

    private ushort GetPrice(Dictionary<Ware, ushort> cost, Ware ware)
    {
        ushort price = cost[ware];
        return price;
    }

    public bool EnqueUnit(string ut)
    {
        // Enqueuing is refused when the queue is full or the type is not listed in trains.
        if (trainingQueue.Count >= trainingQueue.Capacity) return false;
        if (!TrainsUnit(ut)) return false;

        trainingQueue.Add(ut);
        cbOnUnitEnqueue?.Invoke(me, this, ut);

        return true;
    }

    private bool TrainsUnit(string ut)
    {
        if (trains == null) return false;
        for (int i = 0; i < trains.Length; i++)
        {
            if (trains[i] == ut)
            {
                return true;
            }
        }
        return false;
    }

    public void TrainUnit(string ut, bool instant = false)
    {
        // Affordability is not checked here; Tick calls CanTrain first.
        UnitPrototype proto = Prototypes.unitPrototypes[ut];

        foreach (Ware ware in proto.cost.Keys)
        {
            if (ware == Ware.Coins && instant) me.UseWare(ware, (short)(GetPrice(proto.cost, ware) * 5));
            else me.UseWare(ware, (short)GetPrice(proto.cost, ware));
        }
        if (repeat)
        {
            // Repeat puts the same type back at the end of the queue.
            EnqueUnit(ut);
        }

        // Fleshworks units appear outside with the Birth animation and no home. Other units spawn
        // inside, walk out, become inhabitants, and go on to the rally point if it is distinct,
        // reachable and the unit is not AI-controlled.
        if (me.classification == BuildingClass.Fleshworks)
        {
            Unit u = World.me.CreateUnit(me.Faction, ut, me.outsideTile);
            u.Animation = "Birth";
            cbOnUnitTrained?.Invoke(me, this);
        }
        else
        {
            Unit u = World.me.CreateUnit(me.Faction, ut, me.tile);
            u.MoveTo(me.outsideTile, false, "Walk");
            u.home = me;
            me.AddInhabitant(u);
            if (me.RallyPoint != null && !u.IsAIControlled() && me.RallyPoint != me.outsideTile && me.RallyPoint != u.nextTile && u.CanMoveTo(me.RallyPoint))
            {
                u.MoveTo(me.RallyPoint, false, "Walk");
            }
            cbOnUnitTrained?.Invoke(me, this);
        }
    }

    public float GetProgress()
    {
        // Returns the remaining fraction: 1.0 when not started and 0 when done.
        return trainingTime / 5600f;
    }

    public string GetUnitFromQueue(int pos)
    {
        if (pos < 0 || pos >= trainingQueue.Count) return null;
        return trainingQueue[pos];
    }

    public void IterateOverQueue(Action<string> iterator)
    {
        for (int i = 0; i < trainingQueue.Count; i++) iterator(trainingQueue[i]);
    }

    public void RemoveUnitFromQueue(int pos)
    {
        if (pos < 0 || pos >= trainingQueue.Count) return;
        // Removing the head restarts the countdown so the next unit starts fresh.
        if (pos == 0) trainingTime = 5600;
        trainingQueue.RemoveAt(pos);
        cbOnTrainingCancelled?.Invoke(me, this);
    }
    public int GetQueueCount()
    {
        return trainingQueue.Count;
    }
    public bool IsQueueFull()
    {
        return trainingQueue.Count >= trainingQueue.Capacity;
    }
    public override void Save(BuildingData data)
    {
        // Assigns the live queue list itself rather than a snapshot.
        data.trainQueue = trainingQueue;
        data.trainTime = trainingTime;
        data.repeat = repeat;
    }
}
