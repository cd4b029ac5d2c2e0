/*
 * Spreads work over frames. FrameWorkBudget captures a Stopwatch start time, a tick allowance and
 * a minimum number of work units that are always allowed. IncrementalTreeWalk runs a pre-order
 * depth-first walk on an explicit stack. Each Advance call does a bounded number of steps under a
 * budget and resumes where the last call stopped, so a large hierarchy can be processed across
 * several frames.
 */
#pragma warning disable IDE0051, IDE0300, IDE0060
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    internal readonly struct FrameWorkBudget
    {
        private readonly long started, ticks;
        private readonly int minimum;

        /// <summary>
        /// Duration is clamped to at least 0 and guaranteedWork to at least 1. Even a zero or
        /// negative budget therefore lets one unit of work through.
        /// </summary>
        internal FrameWorkBudget(long start, long duration, int guaranteedWork)
        {
            started = start;
            ticks = Math.Max(0, duration);
            minimum = Math.Max(1, guaranteedWork);
        }

        internal static FrameWorkBudget Start(double milliseconds, int guaranteedWork)
        {
            // Converts milliseconds to Stopwatch ticks, truncating. At 10,000,000 ticks per
            // second, 2.5 ms gives 25,000 ticks.
            return new FrameWorkBudget(Stopwatch.GetTimestamp(), (long)(Stopwatch.Frequency * milliseconds / 1000.0), guaranteedWork);
        }

        internal bool Allows(int completed)
        {
            return Allows(completed, Stopwatch.GetTimestamp());
        }

        internal bool Allows(int completed, long now)
        {
            // The minimum is checked first, so with minimum 1 and completed 0 this returns true
            // even after the time has run out. Past the minimum, it is true only while elapsed
            // ticks are under the allowance.
            return completed < minimum || now - started < ticks;
        }
    }

    internal sealed class IncrementalTreeWalk<T> where T : class
    {
        private readonly System.Func<T, bool> valid;
        private readonly System.Func<T, int> count;
        private readonly System.Func<T, int, T> child;
        private readonly System.Action<T> visit;
        internal bool Active => pending.Count != 0;

        /// <summary>
        /// Child -1 means the node has not been visited yet. A value of 0 or more is the index of
        /// the next child to descend into.
        /// </summary>
        private struct Cursor
        {
            internal T Node;
            internal int Child;
        }

        private readonly Stack<Cursor> pending = new Stack<Cursor>();

        internal IncrementalTreeWalk(System.Func<T, bool> valid, System.Func<T, int> count, System.Func<T, int, T> child, System.Action<T> visit)
        {
            this.valid = valid;
            this.count = count;
            this.child = child;
            this.visit = visit;
        }

        /// <summary>
        /// Any earlier walk is discarded. Roots are pushed in order, so the last root is popped and
        /// walked first.
        /// </summary>
        internal void Begin(IEnumerable<T> roots)
        {
            Clear();
            foreach (T root in roots)
            {
                pending.Push(new Cursor { Node = root, Child = -1 });
            }
        }

        internal void Clear()
        {
            pending.Clear();
        }

        /// <summary>
        /// Each pop counts as one step, including invalid nodes and finished cursors. The step
        /// count is per call, so the budget's minimum applies to each call. A maximumSteps of 0 or
        /// less does no work. Returns true once the stack is empty. A node with two children uses
        /// four steps of its own: one visit, two child descents and a final pop that drops it.
        /// </summary>
        internal bool Advance(int maximumSteps, FrameWorkBudget budget)
        {
            int steps = 0;
            while (pending.Count != 0 && steps < maximumSteps && budget.Allows(steps))
            {
                Cursor cursor = pending.Pop();
                steps++;
                // Validity is rechecked on every pop, so a node that became invalid between calls
                // is dropped along with its unvisited children.
                if (!valid(cursor.Node))
                {
                    continue;
                }

                if (cursor.Child < 0)
                {
                    visit(cursor.Node);
                    cursor.Child = 0;
                    pending.Push(cursor);
                }
                else if (cursor.Child < count(cursor.Node))
                {
                    T node = child(cursor.Node, cursor.Child++);
                    pending.Push(cursor);
                    pending.Push(new Cursor { Node = node, Child = -1 });
                }
            }

            return !Active;
        }
    }
}
