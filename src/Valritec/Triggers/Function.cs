/*
 * Base for trigger functions: i and s hold the per-kind parameters, and MatchesConditions applies
 * the shared widget filters.
 */
using System;
using UnityEngine;

namespace Valritec.Triggers
{
    [Serializable]
    public class Function
    {
        public int[] i;
        public string[] s;

        /// <summary>
        /// A null widget never matches; an empty type and a faction id of -1 act as wildcards.
        /// </summary>
        protected bool MatchesConditions(Widget widget, int factionId, string type)
        {
            if (widget != null)
            {
                if (string.IsNullOrEmpty(type) || widget.Type == type)
                {
                    if (factionId == -1 || widget.Faction.Id == factionId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
