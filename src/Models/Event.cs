/*
 * Holds a named event with an ordered list of key/value arguments. The list is filled when a queue
 * message is deserialised from JSON, or through Add, and read back through the indexer, Get or
 * Get<T>. Keys are compared case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DynamicsIntegration.Models
{
    public class Event
    {
        public string EventName { get; set; }
        public IList<KeyValuePair<string, object>> EventArgs { get; set; }

        public object this[string strKey]
        {
            get
            {
                return Get(strKey);
            }
        }

        /// <summary>
        /// Replaces an existing key by removing it and appending the new pair, so a re-added key
        /// moves to the end of the list. The loop leaves index equal to Count when no key matches.
        /// </summary>
        public void Add(string strKey, object objValue)
        {
            if (EventArgs == null)
            {
                EventArgs = new List<KeyValuePair<string, object>>();
            }

            var index = 0;
            for (index = 0; index < EventArgs.Count;index++)
            {
                if (EventArgs[index].Key.Equals(strKey))
                    break;
            }

            if (index != EventArgs.Count)
            {
                EventArgs.RemoveAt(index);
            }

            EventArgs.Add(new KeyValuePair<string, object>(strKey, objValue));
        }

        public object Get(string strKey)
        {
            if(EventArgs == null)
            {
                return null;
            }

            // Find returns a default pair when no key matches, so a missing key yields null, the
            // same as a missing list.
            var kvPair = EventArgs.ToList().Find(k => k.Key.Equals(strKey));
            return kvPair.Value;
        }

        public T Get<T>(string strKey)
        {
            object obj  = Get(strKey);
            if (obj != null)
            {
                return (T)obj;
            }
            return default(T);
        }
    }
}
