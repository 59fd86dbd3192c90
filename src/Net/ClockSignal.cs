/*
 * Keeps the subscribers for one kind of clock event and turns each raise into a single closure
 * placed on a caller-owned queue, instead of calling the handlers immediately. Each closure runs
 * the handlers through a callback guard and reports their problems through a warning action.
 */
using System;
using System.Collections.Generic;
using Volund.Control;

namespace Volund.Net
{
    internal sealed class ClockSignal<T>
    {
        private readonly List<ConsumerAction<T>> handlers = new List<ConsumerAction<T>>();

        /// <summary>
        /// A multicast delegate is split into its single targets, and each target is wrapped
        /// separately. A later Remove can then take them out one at a time. A null callback is
        /// ignored.
        /// </summary>
        internal void Add(Action<T> callback)
        {
            if (callback == null) return;
            foreach (Action<T> candidate in callback.GetInvocationList())
                handlers.Add(new ConsumerAction<T>(candidate));
        }

        /// <summary>
        /// For each target, only the most recently added matching wrapper is removed. If a callback
        /// was added twice, one Remove leaves one copy.
        /// </summary>
        internal void Remove(Action<T> callback)
        {
            if (callback == null) return;
            foreach (Action<T> candidate in callback.GetInvocationList())
            {
                for (int scan = handlers.Count - 1; scan >= 0; scan--)
                {
                    if (!handlers[scan].Wraps(candidate)) continue;
                    handlers.RemoveAt(scan);
                    break;
                }
            }
        }

        /// <summary>
        /// Handlers are copied at queue time, so subscriptions changed before delivery do not
        /// affect this raise. Delivery stops at the next handler once shutdown is pending. If there
        /// are no handlers, nothing is enqueued.
        /// </summary>
        internal void Queue(Queue<Action> pending, CallbackGuard guard, T value, Action<string> warn)
        {
            if (handlers.Count == 0) return;
            ConsumerAction<T>[] snapshot = handlers.ToArray();
            pending.Enqueue(delegate
            {
                foreach (ConsumerAction<T> handler in snapshot)
                {
                    if (guard.ShutdownPending) break;
                    string problem;
                    handler.Notify(guard, value, out problem);
                    if (problem != null) warn(handler.Describe() + ": " + problem);
                }
            });
        }
    }
}
