/*
 * A named integer, starting at zero, that conditions look up by name and compare.
 */
using System;
using UnityEngine;

namespace Valritec.Triggers
{
    [Serializable]
    public class Variable
    {
        public string name;
        public int value;

        public Variable(string name)
        {
            this.name = name;
        }
    }
}
