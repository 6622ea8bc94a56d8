/*
 * Localized text stored under a key, with one entry per language index; empty entries fall back to
 * index 0.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Valritec.Triggers
{
    [Serializable]
    public class String
    {
        public string key;

        /// <summary>
        /// The field is private, so JsonProperty is what lets Newtonsoft serialize it.
        /// </summary>
        [JsonProperty]
        private string[] values;

        public String(string key)
        {
            this.key = key;
            values = new string[TextTable.LanguageCount];
        }

        public string getValue(int index = -1)
        {
            if (index == -1) index = TextTable.GetLanguageIndex();
            if (index >= values.Length) return null;
            if (string.IsNullOrEmpty(values[index])) return values[0];
            return values[index];
        }

        /// <summary>
        /// An index past the end grows the array to TextTable.LanguageCount and copies the existing
        /// entries; an index at or beyond that count still throws.
        /// </summary>
        public void setValue(int index, string value)
        {
            if (index >= values.Length)
            {
                string[] newVals = new string[TextTable.LanguageCount];
                for (int i = 0; i < values.Length; ++i)
                    newVals[i] = values[i];
                values = newVals;
            }
            values[index] = value;
        }
    }
}
