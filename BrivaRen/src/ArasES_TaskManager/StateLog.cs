using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ArasES_Models;

namespace ArasES_TaskManager
{
    /// <summary>
    /// The last dashboard counts of each crawler, until the scheduler sends them to Innovator.
    /// </summary>
    public sealed class StateLog
    {
        public static StateLog Instance { get; } = new StateLog();

        private readonly ConcurrentDictionary<string, StateRecord> _dictRecords = new ConcurrentDictionary<string, StateRecord>();

        public void Add(string sCrawlerId, int iTotalToProcess, int iCurrentlyProcessed)
        {
            // Replaces any unsent record of this crawler, so the last counts win and are never
            // summed.
            _dictRecords[sCrawlerId] = new StateRecord
            {
                dtLastUpdated = DateTime.UtcNow,
                iTotalToProcess = iTotalToProcess,
                iCurrentlyProcessed = iCurrentlyProcessed
            };
        }

        /// <summary>
        /// Takes the records added since the last call.
        /// </summary>
        public Dictionary<string, StateRecord> Flush()
        {
            var result = new Dictionary<string, StateRecord>();
            // A record added between reading the keys and removing it leaves with this flush; one
            // added later waits for the next flush.
            foreach (var sCrawlerId in _dictRecords.Keys)
            {
                StateRecord record;
                if (_dictRecords.TryRemove(sCrawlerId, out record))
                {
                    result[sCrawlerId] = record;
                }
            }
            return result;
        }
    }
}
