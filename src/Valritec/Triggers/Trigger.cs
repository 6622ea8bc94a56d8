/*
 * A named trigger owns a list of conditions and a list of actions. While the trigger is active,
 * Subscribe hooks every condition. When a condition raises its event, Fire checks the others in
 * OR-separated groups and runs the actions; unless the trigger is looping, it then deactivates,
 * which unhooks the conditions and completes any objective. Activate and Deactivate set isActive
 * before calling Subscribe or Unsubscribe, each of which checks that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valritec.Triggers;
using UnityEngine;
using UnityEngine.Networking;

namespace Valritec.Triggers
{
    [Serializable]
    public class Trigger
    {
        /// <summary>
        /// The triggers whose actions are running, so a trigger that re-fires itself from its own
        /// actions, or through other triggers' actions, is refused.
        /// </summary>
        private static readonly HashSet<Trigger> currentTriggers = new HashSet<Trigger>();

        public string name;
        public string description;

        public bool isActive;
        public bool isObjective;

        public bool looping;

        public List<Condition> conditions;
        public List<Action> actions;

        public Trigger(string name)
        {
            this.name = name;
            isActive = true;
            conditions = new List<Condition>();
            actions = new List<Action>();
        }

        public void Subscribe()
        {
            if (isActive)
            {
                for (int i = 0; i < conditions.Count; i++)
                {
                    conditions[i].Subscribe(this);
                }

                // Create objective in World if Trigger is an objective
                if (isObjective)
                    World.me.CreateObjective(this);
            }
        }

        /// <summary>
        /// Acts only once isActive is false, which is why Deactivate clears the flag first.
        /// </summary>
        public void Unsubscribe()
        {
            if (!isActive)
            {
                for (int i = 0; i < conditions.Count; i++)
                {
                    conditions[i].Unsubscribe(this);
                }

                // Complete objective in World if Trigger is an objective
                if (isObjective)
                    World.me.CompleteObjective(this);
            }
        }

        public void Fire(Condition cond = null)
        {
            if (isActive)
            {
                if (currentTriggers.Contains(this))
                {
                    
                    World.me.SendGenericNotification("<color=red>EXCEPTION: Trigger(" + name + ")::" + "Infinite loop</color>");
                    Debug.LogError("EXCEPTION: Trigger(" + name + ")::" + "Infinite loop");
                    return;
                }

                // Check if conditions are fulfilled
                int orCount = conditions.Count(c => c.function == CondFunc.OR_condition_seperator);
                // OR separators split the conditions into groups. A group passes when each of its
                // conditions other than cond is fulfilled, and the first passing group runs the
                // actions. Example: in [A, OR, B] with A unfulfilled, the check jumps to the
                // separator and moves on to B; if B holds, the loop ends and the actions run.
                for (int j = 0; j < conditions.Count; j++)
                {
                    if (conditions[j].function != CondFunc.OR_condition_seperator && conditions[j] != cond && !conditions[j].IsFulfilled())
                    {
                        // Skip ORs
                        if (orCount <= 0)
                            return;

                        // Moves to the next separator, and the loop increment then starts the next
                        // group; running out of conditions means no group passed.
                        while (conditions[j].function != CondFunc.OR_condition_seperator)
                        {
                            if (++j >= conditions.Count)
                                return;
                        }
                    }
                    else if (orCount > 0 && conditions[j].function == CondFunc.OR_condition_seperator)
                    {
                        // Reaching a separator without a failure means the preceding group passed.
                        break;
                    }
                }

                // Execute actions
                currentTriggers.Add(this);
                // An action returning false is removed from the list for good, so the index
                // advances only past kept actions.
                for (int i = 0; i < actions.Count; )
                {
                    if (actions[i].Invoke())
                        i++;
                    else
                        actions.RemoveAt(i);
                }

                // Deactivate if looping is off
                if (!looping)
                {
                    Deactivate();
                }

                // Deactivate runs while this trigger is still in currentTriggers, so unsubscribing
                // does not re-enter Fire.
                currentTriggers.Remove(this);
            }
        }

        /// <summary>
        /// Sets the flag before calling Subscribe, which acts only on active triggers.
        /// </summary>
        public void Activate()
        {
            if (!isActive)
            {
                isActive = true;
                Subscribe();
            }
        }

        public void Deactivate()
        {
            if (isActive)
            {
                isActive = false;
                Unsubscribe();
            }
        }
    }
}
