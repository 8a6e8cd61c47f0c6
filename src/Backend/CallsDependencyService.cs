/*
 * Records which networks each network calls directly, keyed by integer network IDs, and answers
 * lookups of those direct targets without following chains of calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Backend
{
    internal class CallsDependencyService
    {
        private readonly Dictionary<int, HashSet<int>> _networksToCalls = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Adding the same caller and target twice leaves one entry, since the targets sit in a
        /// set.
        /// </summary>
        public void AddFunctionCallInfo(int callingNetwork, int targetNetwork)
        {
            if (_networksToCalls.TryGetValue(callingNetwork, out var calls))
            {
                calls.Add(targetNetwork);
            }
            else
            {
                _networksToCalls[callingNetwork] = new HashSet<int> { targetNetwork };
            }
        }

        public IEnumerable<int> GetFunctionCallsFromNetwork(int callingNetwork)
        {
            if(!_networksToCalls.TryGetValue(callingNetwork, out var directCalls))
            {
                return Enumerable.Empty<int>();
            }

            // The stored set itself is returned, not a copy, so later additions for this caller
            // show through it.
            return directCalls;
        }
    }
}
