/*
 * Tracks items of type T that wait to be processed. Each item gets a fresh Guid ticket, and the
 * first caller receives a consuming enumerable that drains the shared ticket list. Items added
 * while that loop still runs are appended to the same list, and the caller who added them gets an
 * empty result, so only one loop does the work. InvalidateProjectItemsAndGetProcessedItems drops
 * the tickets of items that are gone and returns the old items that had no pending ticket. Every
 * call must come from the thread that first touched the manager; any other thread gets
 * InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AffinityAnalysis.Framework
{
    public class ProjectItemTicketManager<T>
    {
        /// <summary>
        /// Set to the first calling thread; later calls from that same thread leave it unchanged,
        /// and calls from any other thread throw.
        /// </summary>
        private Thread _lastThread;

        /// <summary>
        /// Pending tickets in insertion order. A list keeps that order, so the iterator can always
        /// take the head.
        /// </summary>
        private readonly List<KeyValuePair<Guid, T>> _internalTickets = new List<KeyValuePair<Guid, T>>();

        public IEnumerable<KeyValuePair<Guid, T>> AddItemsToProcessAndGetTicketsRemaining(IEnumerable<T> newItems)
        {
            VerifyThreadSafety();
            // Checked before adding. A non-empty list means an earlier enumerable is still
            // draining, and it will also yield the items added now.
            var isAlreadyProcessing = IsAlreadyProcessingList();
            foreach (T newItem in newItems)
            {
                _internalTickets.Add(new KeyValuePair<Guid, T>(Guid.NewGuid(), newItem));
            }

            if (isAlreadyProcessing)
            {
                // Example: a first call with [a,b] returns the enumerable. A second call with [c]
                // while a is pending appends c and gets this empty list, and the first loop yields
                // c after b.
                return new List<KeyValuePair<Guid, T>>();
            }

            // Wraps the live list rather than a copy, so later additions and invalidations are
            // seen mid-iteration.
            return new ProjectItemTicketEnumerable(_internalTickets, VerifyThreadSafety);
        }

        public List<T> InvalidateProjectItemsAndGetProcessedItems(IEnumerable<T> oldItems)
        {
            VerifyThreadSafety();

            // remainingNewList below is a separate copy, so the caller's list is never modified.
            var originalList = oldItems as List<T>;
            if (originalList == null)
            {
                originalList = oldItems.ToList();
            }

            // With no pending tickets, every old item counts as already processed.
            if (_internalTickets.Count == 0)
            {
                return originalList;
            }

            var remainingNewList = new List<T>(originalList);
            // Example: tickets [a,b] and old items [a,c] remove ticket a and return [c]. The break
            // is required because removing from _internalTickets inside its own foreach would
            // invalidate that enumerator.
            foreach (var originalItem in originalList)
            {
                foreach (var projectItemTicket in _internalTickets)
                {
                    if (projectItemTicket.Value.Equals(originalItem))
                    {
                        _internalTickets.Remove(projectItemTicket);
                        remainingNewList.Remove(originalItem);
                        break;
                    }
                }
            }
            return remainingNewList;
        }

        public bool ContainsKey(Guid itemKey)
        {
            VerifyThreadSafety();
            // Linear scan over the pending tickets.
            return _internalTickets.Any(keyValuePair => keyValuePair.Key == itemKey);
        }

        private bool IsAlreadyProcessingList()
        {
            return _internalTickets.Count > 0;
        }

        /// <summary>
        /// The first call records the thread; it is never reset.
        /// </summary>
        private void VerifyThreadSafety()
        {
            if (_lastThread != null && _lastThread != Thread.CurrentThread)
            {
                throw new InvalidOperationException("ProjectItemTicketManager is not thread safe!");
            }
            _lastThread = Thread.CurrentThread;
        }

        /// <summary>
        /// Re-checks the thread on each GetEnumerator, so a stale enumerable used from another
        /// thread throws.
        /// </summary>
        private class ProjectItemTicketEnumerable : IEnumerable<KeyValuePair<Guid, T>>
        {
            private readonly List<KeyValuePair<Guid, T>> _internalDictionary;
            private readonly Action _verifyThreadSaftey;

            public ProjectItemTicketEnumerable(List<KeyValuePair<Guid, T>> internalDictionary, Action verifyThreadSaftey)
            {
                _internalDictionary = internalDictionary;
                _verifyThreadSaftey = verifyThreadSaftey;
            }

            public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
            {
                _verifyThreadSaftey();
                return new ProjectItemTicketIterator(_internalDictionary, _verifyThreadSaftey);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// A consuming iterator: moving past a ticket deletes it from the shared list, so tickets
        /// cannot be replayed.
        /// </summary>
        private class ProjectItemTicketIterator : IEnumerator<KeyValuePair<Guid, T>>
        {
            private readonly List<KeyValuePair<Guid, T>> _tickets;
            private readonly Action _verifyThreadSafety;
            private KeyValuePair<Guid, T> _current;

            public ProjectItemTicketIterator(List<KeyValuePair<Guid, T>> tickets, Action verifyThreadSafety)
            {
                _tickets = tickets;
                _verifyThreadSafety = verifyThreadSafety;
                Reset();
            }

            /// <summary>
            /// Example: tickets [a,b]. The first call sees current Empty, which differs from a, and
            /// returns a. The second call removes a because it is the current ticket, then returns
            /// b. The third call removes b and returns false.
            /// </summary>
            public bool MoveNext()
            {
                _verifyThreadSafety();
                // the tickets can be deleted by the deletion of the processed items
                // when this happens, we don't need to delete the current ticket
                if (_tickets.Count > 0)
                {
                    if (_tickets[0].Key == _current.Key)
                    {
                        _tickets.RemoveAt(0);
                    }

                    if (_tickets.Count > 0)
                    {
                        _current = _tickets[0];
                        return true;
                    }
                }

                return false;
            }

            public void Reset()
            {
                _verifyThreadSafety();
                // Guid.Empty marks the position before the first MoveNext. Reset does not bring
                // back tickets that were already removed.
                _current = new KeyValuePair<Guid, T>(Guid.Empty, default(T));
            }

            public KeyValuePair<Guid, T> Current
            {
                get
                {
                    _verifyThreadSafety();
                    // Reading Current before the first MoveNext throws.
                    if (_current.Key == Guid.Empty)
                    {
                        throw new System.InvalidOperationException();
                    }
                    return _current;
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public void Dispose()
            {
            }
        }
    }
}
