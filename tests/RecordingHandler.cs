/*
 * Test handlers that record each exec call in one static list, tagged with the concrete subclass
 * name, and report failure for tags switched on by setFailing. Because _runs and _failing are
 * static, every subclass shares them, and the lock on _runs guards both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalviNo.eShop.BaseLib.Tests
{
    /// <summary>
    /// Records every task it runs; fails the tags set by setFailing. Subclasses only add a tag.
    /// </summary>
    public class RecordingHandler : ITaskHandler
    {
        /// <summary>
        /// Each entry pairs GetType().Name with the task, so the subclass name shows which handler
        /// ran it.
        /// </summary>
        private static readonly List<Tuple<string, WorkTask>> _runs = new List<Tuple<string, WorkTask>>();
        private static readonly HashSet<string> _failing = new HashSet<string>();

        public bool exec(WorkTask task)
        {
            lock (_runs)
            {
                _runs.Add(Tuple.Create(GetType().Name, task));
                // Returns false while the task's tag is in _failing, otherwise true.
                return !_failing.Contains(task.attrTag);
            }
        }

        public static void setFailing(string tag, bool failing)
        {
            lock (_runs)
            {
                // Adding a tag already present or removing an absent one leaves the set unchanged.
                if (failing) _failing.Add(tag); else _failing.Remove(tag);
            }
        }

        /// <summary>
        /// The handler class names and tasks of every run of the tag, in order.
        /// </summary>
        public static List<Tuple<string, WorkTask>> ran(string tag)
        {
            lock (_runs)
            {
                // ToList copies under the lock, so callers can enumerate the result while other
                // threads add runs.
                return _runs.Where(r => r.Item2.attrTag == tag).ToList();
            }
        }
    }

    [Task("job")] public class JobHandler : RecordingHandler { }
    [Task("fail")] public class FailHandler : RecordingHandler { }
    [Task("afterMissing")] public class AfterMissingHandler : RecordingHandler { }
    /// <summary>
    /// Both this class and the next declare the "taken" tag; ran("taken") shows which one actually
    /// received tasks.
    /// </summary>
    [Task("taken")] public class FirstTakenHandler : RecordingHandler { }
    [Task("taken")] public class SecondTakenHandler : RecordingHandler { }
    [Task("end")] public class EndHandler : RecordingHandler { }
    [Task("recover")] public class RecoverHandler : RecordingHandler { }
    [Task("older")] public class OlderHandler : RecordingHandler { }
    [Task("olderDone")] public class OlderDoneHandler : RecordingHandler { }
}
