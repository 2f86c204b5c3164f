/*
 * Drives the WorkTaskCenter singleton end to end through its tdb folder, its index files and the
 * shared WorkQueue. Each test polls for three things: which tasks the handlers ran, which .dat
 * backups remain, and which ids the index lists. Every test gets a new temp folder, a task use
 * period of 100 and a logger that collects into _logs. Test parallelization is disabled because
 * all tests share one center and one queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviNo.eShop.BaseLib.Tests
{
    /// <summary>
    /// Each test drives the singleton center in its own store folder with its own tag.
    /// </summary>
    public class WorkTaskCenterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wtc-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _logs = new List<string>();
        private readonly WorkTaskCenter _center = WorkTaskCenter.Instance;

        public WorkTaskCenterTests()
        {
            // The center is ended and the queue drained before setDbRoot, so nothing left over
            // from a previous test runs against this test's folder.
            _center.End();
            drainQueue();
            _center.setDbRoot(_root).setTaskUsePeriod(100).registLogger(log => { lock (_logs) { _logs.Add(log.ToString()); } });
        }

        public void Dispose()
        {
            _center.End();
            drainQueue();
            // An IOException from the delete is swallowed, leaving the temp folder behind instead
            // of failing the test.
            try
            {
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }

        #region [ jobs ]

        [Fact]
        public void addedTaskIsRunWithItsDataThenErasedAndCleanedFromIndex()
        {
            _center.registTaskHander(new JobHandler());
            startCenter();
            WorkTask task = newTask("job", "hello");

            Assert.True(_center.addTask(task));

            // The handler runs first, and then the .dat backup must disappear. The id leaves
            // index.dat only later, in a cleanup round, hence the 12000 ms wait instead of the
            // default 8000.
            Assert.True(waitFor(() => RecordingHandler.ran("job").Any()));
            Assert.Equal("hello", RecordingHandler.ran("job").Single().Item2.data);
            Assert.True(waitFor(() => !File.Exists(datFile(task.tid))));
            Assert.True(waitFor(() => !indexLines().Contains(task.tid), 12000));
        }

        [Fact]
        public void failingHandlerIsTriedMaxTryPlusOneTimesAndBackupStays()
        {
            _center.registTaskHander(new FailHandler());
            RecordingHandler.setFailing("fail", true);
            startCenter();
            WorkTask task = newTask("fail", "never");
            task.maxTry = 2;

            _center.addTask(task);

            // With maxTry 2 the test expects exactly three runs: the first try plus two retries.
            // The sleep gives time for any fourth run to appear before the count is checked.
            Assert.True(waitFor(() => RecordingHandler.ran("fail").Count >= 3));
            Thread.Sleep(1000);
            Assert.Equal(3, RecordingHandler.ran("fail").Count);
            // The backup must still exist after the last failed try.
            Assert.True(File.Exists(datFile(task.tid)));
        }

        [Fact]
        public void taskWithoutHandlerIsLoggedAndNextTaskStillRuns()
        {
            _center.registTaskHander(new AfterMissingHandler());
            startCenter();

            // A task whose tag has no handler must not block the queue. The afterMissing task
            // after it still runs, and the failure is logged with the #task# prefix.
            _center.addTask(newTask("noHandler", "lost"));
            _center.addTask(newTask("afterMissing", "next"));

            Assert.True(waitFor(() => RecordingHandler.ran("afterMissing").Any()));
            lock (_logs)
            {
                Assert.Contains(_logs, l => l.StartsWith("#task#任务处理失败"));
            }
        }

        [Fact]
        public void secondHandlerForTakenTagIsIgnored()
        {
            // Both handlers serve the tag taken. Only the first one registered may run it, which
            // the test checks through the handler name in Item1.
            _center.registTaskHander(new FirstTakenHandler()).registTaskHander(new SecondTakenHandler());
            startCenter();

            _center.addTask(newTask("taken", "first"));

            Assert.True(waitFor(() => RecordingHandler.ran("taken").Any()));
            Assert.Equal(nameof(FirstTakenHandler), RecordingHandler.ran("taken").Single().Item1);
        }

        [Fact]
        public void endedCenterTakesNoTaskUntilStartedAgain()
        {
            _center.registTaskHander(new EndHandler());
            startCenter();
            // The sleep lets the first load round pass. After End, a newly added task must stay
            // unrun for 1500 ms, and calling start alone must make it run.
            Thread.Sleep(1000);

            Assert.True(_center.End());
            _center.addTask(newTask("end", "later"));
            Thread.Sleep(1500);
            Assert.Empty(RecordingHandler.ran("end"));

            _center.start();
            Assert.True(waitFor(() => RecordingHandler.ran("end").Any()));
        }

        [Fact]
        public void taskWhoseBackupCannotBeWrittenIsReportedAndNotQueued()
        {
            WorkTask task = newTask("job", "unsaved");
            // A directory at the backup's path makes writing the .dat file fail. addTask must then
            // return false and leave the queue empty.
            Directory.CreateDirectory(datFile(task.tid));

            Assert.False(_center.addTask(task));
            Assert.Null(WorkQueue.Instance.removeFirst());
        }

        [Fact]
        public void cleanupRoundKeepsEveryFinishedIdPastItsThousand()
        {
            string indexT = Path.Combine(_root, "tdb", "indexT.dat");
            // indexT.dat is filled with 1003 finished ids. The cleanup round must drop exactly the
            // first 1000 and keep done1000 to done1002 in their original order.
            string[] done = Enumerable.Range(0, 1003).Select(i => "done" + i).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(indexT));
            File.WriteAllLines(indexT, done);

            _center.start();

            Assert.True(waitFor(() => File.ReadAllLines(indexT).Length < done.Length));
            Assert.Equal(done.Skip(1000), File.ReadAllLines(indexT));
        }

        #endregion

        #region [ recovery ]

        [Fact]
        public void unfinishedTaskInIndexIsRunAfterRestart()
        {
            _center.registTaskHander(new RecoverHandler());
            // Calling addTask before start stores the task and queues it. Draining the queue
            // leaves only the stored copy, so the run after start must come from persistence.
            _center.addTask(newTask("recover", "again"));
            drainQueue();

            _center.start();

            Assert.True(waitFor(() => RecordingHandler.ran("recover").Any()));
            WorkTask run = RecordingHandler.ran("recover").Single().Item2;
            Assert.Equal("again", run.data);
            Assert.True(run.isFromPersistence);
        }

        [Fact]
        public void firstLoadRoundTakesHundredIdsAndLeavesTheRestInIndex()
        {
            List<string> tids = new List<string>();
            // 105 tasks are stored. The first load round must move the first 100 into the queue in
            // insertion order and leave the last 5 in index.dat.
            for (int i = 0; i < 105; i++)
            {
                WorkTask task = newTask("top", i.ToString());
                _center.addTask(task);
                tids.Add(task.tid);
            }
            drainQueue();

            _center.start();

            Assert.True(waitFor(() => indexLines().SequenceEqual(tids.Skip(100))));
            // Ended before the first use round, so the load round's tasks stay in the queue.
            _center.End();
            List<string> queued = new List<string>();
            // With the center ended, the test drains the queue itself, polling until 100 ids are
            // collected, and then compares their order.
            waitFor(() =>
            {
                for (WorkTask task; (task = WorkQueue.Instance.removeFirst()) != null;)
                {
                    queued.Add(task.tid);
                }
                return queued.Count >= 100;
            });
            Assert.Equal(tids.Take(100), queued);
        }

        [Fact]
        public void olderBackupIsPutBackInEmptyIndexAndRunAfterRestart()
        {
            _center.registTaskHander(new OlderHandler()).registTaskHander(new OlderDoneHandler());
            RecordingHandler.setFailing("older", true);
            startCenter();
            WorkTask lost = newTask("older", "lost");
            _center.addTask(lost);
            // The first run of lost fails, so its backup stays on disk.
            Assert.True(waitFor(() => RecordingHandler.ran("older").Any()));
            // A later task done makes the cleanup round empty the index, leaving lost.dat unlisted.
            _center.addTask(newTask("olderDone", "done"));
            Assert.True(waitFor(() => RecordingHandler.ran("olderDone").Any() && !indexLines().Any(), 12000));
            // Dating the backup a day back makes it count as an older backup when the center
            // restarts.
            File.SetLastWriteTime(datFile(lost.tid), DateTime.Now.AddDays(-1));
            Assert.True(new FileInfo(datFile(lost.tid)).CreationTime < DateTime.Today);

            // The first restart must put lost's id back into the empty index. The second restart,
            // with failing turned off, must run lost from persistence and delete its backup.
            _center.End();
            _center.start();
            Assert.True(waitFor(() => indexLines().SequenceEqual(new[] { lost.tid })));

            RecordingHandler.setFailing("older", false);
            _center.End();
            _center.start();
            Assert.True(waitFor(() => RecordingHandler.ran("older").Any(r => r.Item2.isFromPersistence && r.Item2.data == "lost")));
            Assert.True(waitFor(() => !File.Exists(datFile(lost.tid))));
        }

        [Fact]
        public void olderBackupsWithOneTimeStampAreBothPutBack()
        {
            WorkTask first = newTask("twin", "a");
            WorkTask second = newTask("twin", "b");
            // Both tasks share one timeStamp, and both backups must still be restored to
            // index.dat.
            second.timeStamp = first.timeStamp;
            foreach (WorkTask task in new[] { first, second })
            {
                _center.addTask(task);
                File.SetLastWriteTime(datFile(task.tid), DateTime.Now.AddDays(-1));
            }
            drainQueue();
            // Deleting index.dat leaves both backups unlisted, so only the scan for older backups
            // can list them again.
            File.Delete(Path.Combine(_root, "tdb", "index.dat"));

            _center.start();

            Assert.True(waitFor(() => indexLines().Length == 2));
            // With equal stamps, the restored index is expected in ordinal order of tid.
            Assert.Equal(new[] { first.tid, second.tid }.OrderBy(t => t, StringComparer.Ordinal), indexLines());
        }

        #endregion

        #region [ helpers ]

        /// <summary>
        /// Starts the center and waits past its first load round, so that a task added
        /// afterwards is queued only once.
        /// </summary>
        private void startCenter()
        {
            _center.start();
            Thread.Sleep(1500);
        }

        private static WorkTask newTask(string tag, string data)
        {
            // maxTry 0 means a single try with no retry, matching the failing test's expectation
            // of maxTry plus one runs.
            return new WorkTask { attrTag = tag, data = data, maxTry = 0 };
        }

        private static void drainQueue()
        {
            while (WorkQueue.Instance.removeFirst() != null) { }
        }

        private string datFile(string tid)
        {
            return Path.Combine(_root, "tdb", tid + ".dat");
        }

        private string[] indexLines()
        {
            string index = Path.Combine(_root, "tdb", "index.dat");
            // A missing index file counts as empty, so an index that is deleted or not yet written
            // reads as no lines.
            return File.Exists(index) ? File.ReadAllLines(index) : new string[0];
        }

        /// <summary>
        /// Polls until the condition holds; a file read that meets the center's own lock is retried.
        /// </summary>
        private static bool waitFor(Func<bool> condition, int timeout = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < end)
            {
                try
                {
                    // Any other exception from the condition propagates and fails the test. The 50
                    // ms pause sets the polling rate.
                    if (condition()) return true;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(50);
            }
            return false;
        }

        #endregion
    }
}
