/*
 * Backs up work tasks as encrypted files under a "tdb" folder and runs them on timers through
 * handlers chosen by tag. addTask appends the task id to index.dat and writes the encrypted task
 * JSON to <tid>.dat, then queues the task on WorkQueue with its data cleared. useTaskCallback
 * takes one task per tick, reloads its data from the .dat file and calls the handler mapped to
 * attrTag until one call succeeds or tryCount passes maxTry; on success the .dat file is deleted
 * and the id is appended to indexT.dat. clearIndexCallback later reads completed ids from
 * indexT.dat and trims index.dat, and loadTaskFromdbCallback re-queues pending ids from index.dat,
 * or refills index.dat from task files created before today. Nothing runs until start() creates
 * the three timers, and End() stops them through the shared _runToken under _runLocker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalviNo.eShop.BaseLib.Extensions;
using JalviNo.eShop.BaseLib.Security;

namespace JalviNo.eShop.BaseLib
{
    /// <summary>
    /// Used as a single shared instance reached through Instance. Configuration calls return the
    /// same instance so they can be chained before start().
    /// </summary>
    public class WorkTaskCenter
    {
        #region [ Singleton ]

        /// <summary>
        /// Guards only the lazy creation of the instance in Instance.
        /// </summary>
        private static object _locker = new object();
        private static WorkTaskCenter _workTaskCenter = null;
        /// <summary>
        /// Stays null until registLogger is called, and writeLog drops every message while it is
        /// null.
        /// </summary>
        private Action<object> _logger;
        /// <summary>
        /// Serializes reads and rewrites of index.dat and index.part.dat. Monitor locks are
        /// reentrant, so loadTaskFromdbCallback can hold it while the index helpers it calls lock
        /// it again on the same thread.
        /// </summary>
        private static readonly object _inxLocker = new object();
        /// <summary>
        /// Serializes access to indexT.dat and indexT.part.dat, separately from the index.dat lock.
        /// </summary>
        private static readonly object _inxTLocker = new object();
        /// <summary>
        ///默认备份文件存放目录,可通过setDbRoot(path)重新设置存放目录
        /// </summary>
        private const string DB_SubFolder = "tdb";
        #endregion

        /// <summary>
        /// 恢复持久化任务timer
        /// </summary>
        private Timer _dbTimer;
        /// <summary>
        /// 调用任务handler的timer
        /// </summary>
        private Timer _useTimer;
        /// <summary>
        /// 升级index的timer
        /// </summary>
        private Timer _inxTimer;
        /// <summary>
        /// 持久化数据库的物理根目录
        /// </summary>
        private string _dbRoot = "";
        /// <summary>
        /// indexT清理周期
        /// </summary>
        private int _indexTRecyclePeriod = 10000;
        /// <summary>
        /// 任务处理周期
        /// </summary>
        private int _useTaskPeriod = 500;
        /// <summary>
        /// tag与handler映射表
        /// </summary>
        private Dictionary<string, Type> _handlerMap = new Dictionary<string, Type>();
        /// <summary>
        /// 本轮运行的标记,作为定时器的state传入;End()后为null,旧一轮的回调不再取任务也不再重设定时器
        /// </summary>
        private object _runToken;
        /// <summary>
        /// 保护_runToken与三个定时器的锁
        /// </summary>
        private readonly object _runLocker = new object();

        #region [ constructor ]

        /// <summary>
        /// The constructor is private, so Instance is the only way to get an instance.
        /// </summary>
        private WorkTaskCenter()
        {
        }

        #endregion

        #region [ public operation ]

        /// <summary>
        /// Each call makes a new run token and three one-shot timers, first due at 1000, 2000 and
        /// 5000 ms. Callbacks that still carry the previous token stop taking tasks and stop
        /// re-arming.
        /// </summary>
        public void start()
        {
            lock (_runLocker)
            {
                // The same object is stored in _runToken and passed to each timer as its state, so
                // each callback can later check whether its run is still the current one.
                object run = _runToken = new object();
                _dbTimer = new Timer(loadTaskFromdbCallback, run, 1000, Timeout.Infinite);
                _useTimer = new Timer(useTaskCallback, run, 2000, Timeout.Infinite);
                _inxTimer = new Timer(clearIndexCallback, run, 5000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// 定期根据indexT中已完成的任务清理index
        /// </summary>
        /// <param name="state"></param>
        private void clearIndexCallback(object state)
        {
            try
            {
                // Takes up to 1000 completed ids and removes them from indexT.dat, leaving any
                // further lines there for the next pass.
                List<string> indexT = ReadAllFromIndexT(1000);

                if (indexT.Any())
                {
                    // Only the last id of the batch is used: index.dat loses every line up to and
                    // including that id.
                    updateIndex(indexT);
                }
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#清理Index任务失败=>{0}", ex.Message));
            }
            finally
            {
                // Re-armed in finally, so a failed pass still runs again after
                // _indexTRecyclePeriod (10000 ms).
                rearm(state, _inxTimer, _indexTRecyclePeriod);
            }
        }
        /// <summary>
        /// 从index.dat中提取未完成的任务添加至队列执行,如果没有则恢复当天以前的dat任务
        /// </summary>
        /// <param name="state"></param>
        private void loadTaskFromdbCallback(object state)
        {
            bool locked = false;
            try
            {
                // Waits at most one second for the index lock. If it is not acquired, this pass
                // loads nothing but is still re-armed.
                Monitor.TryEnter(_inxLocker, 1000, ref locked);
                if (locked)
                {
                    makeDbDir();//确保数据库目录存在
                    // Returns the first 100 ids. When index.dat has more lines, it is rewritten
                    // with only the rest; for example, 250 lines leave 150.
                    List<string> indexParts = ReadAllFromIndex(100);//提取未完成任务Id
                    if (indexParts.Any())
                    {
                        // Ids whose .dat file is missing, empty or fails to decrypt are left out
                        // of the returned list.
                        foreach (var task in ReadTaskFromDat(indexParts))
                        {
                            //标记任务来自持久化数据
                            task.isFromPersistence = true;
                            // Because isFromPersistence is true, the backup step only makes sure
                            // the folder exists and rewrites neither index.dat nor the .dat file.
                            addTask(task);
                        }
                    }
                    else
                    {
                        List<string> loseIds = new List<string>();
                        //恢复前一天文件夹所有id
                        if (existYestodayDat(ref loseIds))
                        {
                            // The recovered ids are appended to index.dat, so a later load pass
                            // queues them.
                            batchWriteIndex(loseIds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#恢复持久化任务失败=>{0}", ex.Message));
            }
            finally
            {
                if (locked)
                {
                    // Exit only when TryEnter succeeded, because exiting a monitor this thread
                    // does not hold throws SynchronizationLockException.
                    Monitor.Exit(_inxLocker);
                }
                // The timers are one-shot (period Timeout.Infinite) and re-armed in finally, so a
                // callback never overlaps itself. The next load runs 1200000 ms (20 minutes) later.
                rearm(state, _dbTimer, 1200000);
            }
        }
        /// <summary>
        /// 恢复上一天所有dat任务
        /// </summary>
        private bool existYestodayDat(ref List<string> loseIds)
        {
            // Scans only the top level of the tdb folder.
            DirectoryInfo folder = new DirectoryInfo(TDatRoot);
            //查找昨天以前创建的dat文件
            DateTime now = DateTime.Now;
            // Local midnight of today. A file qualifies when its CreationTime is earlier than
            // this, which means it was created on an earlier day.
            DateTime today = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
            // The two index files are excluded by a case-insensitive name suffix, so only the
            // remaining .dat files are parsed as tasks.
            List<FileInfo> flist = folder.GetFiles("*.dat").Where(f => (today - f.CreationTime).Ticks > 0 && !f.Name.EndsWith("index.dat", StringComparison.OrdinalIgnoreCase) && !f.Name.EndsWith("indext.dat", StringComparison.OrdinalIgnoreCase)).ToList();

            // The list is keyed by timeStamp followed by tid, so ids are restored in timestamp
            // order, and two tasks with the same timeStamp each keep their own key.
            SortedList<string, string> sortList = new SortedList<string, string>();
            // This loop has no try block, so a read, decrypt or JSON failure on any file ends the
            // whole scan and reaches the catch in loadTaskFromdbCallback.
            flist.ForEach(e =>
            {
                if (e.Exists)
                {
                    string content = "";
                    byte[] data = File.ReadAllBytes(e.FullName);
                    if (data.Length > 0)
                    {
                        // An empty file leaves content empty, and that empty value is still passed
                        // on to Decrypt.
                        content = Encoding.UTF8.GetString(data);
                    }

                    string sdata = AESHelper.Decrypt(content);
                    WorkTask task = sdata.FromJson<WorkTask>();
                    sortList.Add(task.timeStamp + task.tid, task.tid);
                }
            });
            // Values come out in ascending key order, so the ids are written to index.dat in
            // timestamp order.
            loseIds = sortList.Values.ToList();

            // Returning false tells the caller there is nothing to append to index.dat.
            if (!loseIds.Any())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Handles at most one task per tick. The timer is re-armed only after the handler calls
        /// finish, so with the default 500 ms the rate is below two tasks per second.
        /// </summary>
        private void useTaskCallback(object state)
        {
            try
            {
                // Returns null when End() or a newer start() has replaced this run's token, so a
                // callback from an old run takes nothing from the queue.
                WorkTask task = takeTask(state);
                if (task != null)
                {
                    // The queued copy had its data cleared in addTask, so the payload is read back
                    // from the task's .dat file.
                    WorkTask retTask = ReadTaskFromDat(task.tid);
                    if (retTask == null)
                    {
                        // The return still runs finally, so the timer is re-armed. The task has
                        // already left the queue and is not put back.
                        return; //找不到对应的外存,直接刷新定时器
                    }
                    task.data = retTask.data;
                    // The retries run back to back without any delay. For example, tryCount 0 and
                    // maxTry 2 allow up to three exec calls. If every call fails, nothing is
                    // erased and no id is written to indexT.
                    while (task.tryCount <= task.maxTry)
                    {
                        // A new handler instance of the registered Type is made for each attempt,
                        // so the type needs a public parameterless constructor. A tag with no
                        // registered handler throws KeyNotFoundException, which is logged below.
                        if ((Activator.CreateInstance(_handlerMap[task.attrTag]) as ITaskHandler).exec(task))
                        {
                            easeDbbakTask(task);     //处理成功后擦除备份数据并记入indexT
                            break;
                        }
                        // The count goes up only after a failed exec.
                        task.tryCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#任务处理失败=>{0}", ex.Message));
            }
            finally
            {
                rearm(state, _useTimer, _useTaskPeriod);
            }
        }
        /// <summary>
        /// 类实例化入口
        /// </summary>
        public static WorkTaskCenter Instance
        {
            get
            {
                // Double-checked locking: the lock is taken only while the instance is still null,
                // and the check is repeated inside the lock so two racing threads make a single
                // instance.
                if (_workTaskCenter == null) lock (_locker) { if (_workTaskCenter == null) { _workTaskCenter = new WorkTaskCenter(); } }
                return _workTaskCenter;
            }
        }
        /// <summary>
        /// 注册TASK处理handler
        /// </summary>
        /// <param name="handler"></param>
        public WorkTaskCenter registTaskHander(ITaskHandler handler)
        {
            // The tag is read from a TaskAttribute declared on the handler's own class, since
            // inherit is false. Only the handler's Type is kept, so the instance passed in is
            // never executed.
            if (handler.GetType().GetCustomAttributes(false).FirstOrDefault(e => e is TaskAttribute) is TaskAttribute a)
            {
                // A handler with an empty tag is ignored, and so is a handler whose tag is already
                // registered; the first registration for a tag wins.
                if (!string.IsNullOrEmpty(a.TagName) && !_handlerMap.Keys.Contains(a.TagName))
                {
                    _handlerMap.Add(a.TagName, handler.GetType());
                }
            }
            return this;
        }
        /// <summary>
        /// 注册自定义日至记录器,如果不注册则在执行过程中无法记录诸如恢复任务等日至信息;
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public WorkTaskCenter registLogger(Action<object> func)
        {
            // Passing null switches logging off again.
            _logger = func;
            return this;
        }
        internal void writeLog(string message)
        {
            if (_logger != null)
            {
                _logger(message);
            }
        }
        /// <summary>
        /// 设置硬存储根目录,不设置的话默认为环境根目录
        /// </summary>
        public WorkTaskCenter setDbRoot(string path)
        {
            // With the default empty root, Path.Combine yields the relative path "tdb", which
            // resolves against the process's current directory.
            _dbRoot = path;
            return this;
        }
        /// <summary>
        /// 设置task执行周期,不设置则会使用默认值,该设置为流控方式之一
        /// </summary>
        /// <param name="millisecond"></param>
        /// <returns></returns>
        public WorkTaskCenter setTaskUsePeriod(int millisecond)
        {
            // The new period is used the next time the use timer is re-armed, so the tick already
            // scheduled keeps its old due time.
            _useTaskPeriod = millisecond;
            return this;
        }
        /// <summary>
        /// 向任务队列添加一个任务
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public bool addTask(WorkTask task)
        {
            // The backup writes the id to index.dat and then the encrypted task to its .dat file.
            // Both happen before the task is queued, so a consumer can always look for the file.
            try
            {
                // The task is queued only when the backup step succeeds; otherwise false is
                // returned.
                if (bakTask2db(task))
                {
                    // This clears the data on the caller's own object. The queue carries only
                    // metadata, and the payload comes back from disk in useTaskCallback.
                    task.data = "";
                    WorkQueue.Instance.add(task);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Runs only when an exception escapes. It deletes any .dat file already written
                // and also appends the id to indexT.dat.
                easeDbbakTask(task);
                writeLog(string.Format("#task#添加任务[{0}]失败=>{1}", task.attrTag, ex.Message));
                return false;
            }
        }

        #endregion

        #region [ private operation ]

        /// <summary>
        /// 重设定时器,仅当run仍是本轮运行时;End()释放的定时器不会再被调用Change
        /// </summary>
        private void rearm(object run, Timer timer, int dueTime)
        {
            lock (_runLocker)
            {
                if (run == _runToken)
                {
                    // The one-shot timer is scheduled only for the current run, so a callback that
                    // finishes after End() never calls Change on a disposed timer.
                    timer.Change(dueTime, Timeout.Infinite);
                }
            }
        }
        /// <summary>
        /// 从队列取出一个任务,本轮运行已被End()结束时返回null
        /// </summary>
        private WorkTask takeTask(object run)
        {
            lock (_runLocker)
            {
                // Reading the token and removing from the queue under the same lock as End() means
                // no task is taken after End() has cleared the token.
                return run == _runToken ? WorkQueue.Instance.removeFirst() : null;
            }
        }
        /// <summary>
        /// Returns false and logs when the folder cannot be created. An existing folder counts as
        /// success.
        /// </summary>
        private bool makeDbDir()
        {
            string folder = Path.Combine(_dbRoot, DB_SubFolder);
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception ex)
            {
                writeLog("#task#构建根目录失败:" + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Every file sits flat in TDatRoot. index.dat lists pending task ids one per line, and
        /// index.part.dat is the temporary copy written while index.dat is being trimmed.
        /// </summary>
        private string Index
        {
            get { return Path.Combine(TDatRoot, "index.dat"); }
        }
        private string IndexPart
        {
            get { return Path.Combine(TDatRoot, "index.part.dat"); }
        }
        private string IndexTPart
        {
            get { return Path.Combine(TDatRoot, "indexT.part.dat"); }
        }
        /// <summary>
        /// indexT.dat lists completed task ids one per line, and indexT.part.dat is its temporary
        /// copy while trimming.
        /// </summary>
        private string IndexT
        {
            get { return Path.Combine(TDatRoot, "indexT.dat"); }
        }
        private string TDatRoot
        {
            get
            {
                return Path.Combine(_dbRoot, DB_SubFolder);
            }
        }
        private string dataDb(string tid)
        {
            // The tid is used as the file name as it stands.
            return Path.Combine(TDatRoot, tid + ".dat");
        }
        /// <summary>
        /// For example, with index.dat lines a, b, c, d and ids [x, b], lastId is b, so c and d are
        /// kept. If lastId is not found, index.dat stays untouched and the part file is deleted.
        /// </summary>
        private bool updateIndex(List<string> deletePartIds)
        {
            if (deletePartIds.Count <= 0) return true;

            lock (_inxLocker)
            {
                try
                {
                    string lastId = deletePartIds.Last();
                    int flag = 0;
                    using (FileStream inxStream = File.Open(Index, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        using (StreamReader inxReader = new StreamReader(inxStream))
                        {
                            string content;
                            using (StreamWriter partWriter = new StreamWriter(File.Open(IndexPart, FileMode.Create, FileAccess.Write)))
                            {
                                while ((content = inxReader.ReadLine()) != null)
                                {
                                    // Lines are skipped until the matching line, and the match
                                    // itself is dropped too.
                                    if (content == lastId) { flag = 1; continue; }
                                    if (flag == 1)
                                        partWriter.WriteLine(content);
                                }
                            }
                        }
                    }

                    // By this point both using blocks have closed index.dat and the part file, so
                    // index.dat can be deleted and replaced.
                    if (flag == 1)
                    {
                        try
                        {
                            File.Delete(Index);
                            File.Move(IndexPart, Index);
                        }
                        catch (Exception ex)
                        {
                            writeLog(string.Format("#task#updateIndex=>Index重命名失败=>{0}", ex.Message));
                        }

                    }
                    else
                    {
                        try
                        {
                            File.Delete(IndexPart);
                        }
                        catch (Exception ex)
                        {
                            writeLog(string.Format("#task#updateIndex=>Index删除part失败=>{0}", ex.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeLog(string.Format("#task#Index批量更新失败=>{0}", ex.Message));
                    return false;
                }
                return true;
            }
        }
        private bool writeIndex(string tid)
        {
            lock (_inxLocker)
            {
                try
                {
                    // FileMode.Append creates index.dat if it does not exist, so the first task
                    // needs no existing index file.
                    using (FileStream inxStream = File.Open(Index, FileMode.Append))
                    {
                        using (StreamWriter sw = new StreamWriter(inxStream))
                        {
                            sw.WriteLine(tid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeLog(string.Format("#task#Index写入失败=>{0}", ex.Message));
                    return false;
                }
                return true;
            }
        }
        private bool batchWriteIndex(List<String> tids)
        {
            // An empty list returns success without opening the file.
            if (!tids.Any()) return true;
            lock (_inxLocker)
            {
                try
                {
                    using (FileStream inxStream = File.Open(Index, FileMode.Append))
                    {
                        using (StreamWriter sw = new StreamWriter(inxStream))
                        {
                            tids.ForEach(e =>
                            {
                                sw.WriteLine(e);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeLog(string.Format("#task#Index批量写入失败=>{0}", ex.Message));
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// top 0 returns every id and empties index.dat. A positive top returns the first top ids
        /// and removes them only when more lines remain.
        /// </summary>
        private List<string> ReadAllFromIndex(int top = 0)
        {
            List<string> ret = new List<string>();

            try
            {
                lock (_inxLocker)
                {
                    if (top == 0)
                    {
                        using (FileStream inxStream = File.Open(Index, FileMode.OpenOrCreate, FileAccess.Read))
                        {
                            using (StreamReader inxReader = new StreamReader(inxStream))
                            {
                                string content;
                                while ((content = inxReader.ReadLine()) != null)
                                {
                                    ret.Add(content);
                                }
                            }
                        }
                        if (ret.Any())
                        {
                            // FileMode.Create truncates the existing file to zero length. This
                            // happens only when at least one id was read.
                            using (FileStream inxStream = new FileStream(Index, FileMode.Create, FileAccess.ReadWrite))
                            {
                            }
                        }
                    }
                    else
                    {
                        bool flag = false;
                        using (FileStream inxStream = File.Open(Index, FileMode.OpenOrCreate, FileAccess.Read))
                        {
                            int i = 0;
                            using (StreamReader inxReader = new StreamReader(inxStream))
                            {
                                string content;
                                // File.Create overwrites any part file left from an earlier pass.
                                using (StreamWriter partWriter = new StreamWriter(File.Create(IndexPart)))
                                {
                                    while ((content = inxReader.ReadLine()) != null)
                                    {
                                        if (i < top)
                                        {
                                            ret.Add(content);

                                        }
                                        else
                                        {
                                            flag = true;
                                            partWriter.WriteLine(content);
                                        }
                                        i++;
                                    }
                                }
                                // index.dat is closed before it is replaced, since an open file
                                // cannot be deleted.
                                inxReader.Close();
                                // flag is true only when more than top lines existed. For example,
                                // with top 100 and 40 lines, all 40 are returned and index.dat is
                                // left as it was.
                                if (flag)
                                {
                                    try
                                    {
                                        File.Delete(Index);
                                        File.Move(IndexPart, Index);
                                    }
                                    catch (Exception ex)
                                    {
                                        writeLog(string.Format("#task#Index重命名失败=>{0}", ex.Message));
                                    }

                                }
                                else
                                {
                                    try
                                    {
                                        File.Delete(IndexPart);
                                    }
                                    catch (Exception ex)
                                    {
                                        writeLog(string.Format("#task#Index删除part失败=>{0}", ex.Message));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#Index获取失败=>{0}", ex.Message));
                return ret;
            }
            return ret;
        }
        private bool WriteIndexT(string tid)
        {
            lock (_inxTLocker)
            {
                try
                {
                    // Appends one completed id, creating indexT.dat if it does not exist.
                    using (FileStream inxStream = new FileStream(IndexT, FileMode.Append))
                    {
                        using (StreamWriter sw = new StreamWriter(inxStream))
                        {
                            sw.WriteLine(tid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeLog(string.Format("删除IndexT写入=>{0}", ex.Message));
                    return false;
                }
                return true;
            }
        }
        private List<string> ReadAllFromIndexT(int top = 0)
        {
            List<string> ret = new List<string>();
            bool locked = false;
            try
            {
                // If the lock cannot be taken within a second, the empty list is returned and the
                // caller skips its update.
                Monitor.TryEnter(_inxTLocker, 1000, ref locked);
                if (locked)
                {
                    // With no indexT.dat file there is nothing to read, and an empty list is
                    // returned.
                    if (!File.Exists(IndexT))
                    {
                        return ret;
                    }
                    if (top <= 0)
                    {
                        using (FileStream inxStream = File.Open(IndexT, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                        {
                            using (StreamReader inxReader = new StreamReader(inxStream))
                            {
                                string content;
                                while ((content = inxReader.ReadLine()) != null)
                                {
                                    ret.Add(content);
                                }
                            }
                        }
                        if (ret.Any())
                        {
                            // Truncates indexT.dat only after all of its lines have been read into
                            // ret.
                            using (FileStream inxStream = new FileStream(IndexT, FileMode.Create, FileAccess.ReadWrite))
                            {
                            }
                        }
                    }
                    else
                    {
                        bool flag = false;
                        using (FileStream inxStream = File.Open(IndexT, FileMode.OpenOrCreate, FileAccess.Read))
                        {
                            int i = 0;
                            using (StreamReader inxReader = new StreamReader(inxStream))
                            {
                                string content;
                                while ((content = inxReader.ReadLine()) != null)
                                {
                                    if (i < top)
                                    {
                                        ret.Add(content);
                                    }
                                    else
                                    {
                                        // The flag records that more than top lines existed, so
                                        // indexT.dat must be replaced by the part file.
                                        flag = true;
                                        // The first line past top starts the part file, and
                                        // each later line is appended to it.
                                        using (FileStream partStream = new FileStream(IndexTPart, i == top ? FileMode.Create : FileMode.Append))
                                        {
                                            using (StreamWriter pw = new StreamWriter(partStream))
                                            {
                                                pw.WriteLine(content);
                                                pw.Flush();
                                            }
                                        }

                                    }
                                    i++;
                                }
                            }
                            // The reader's using block has already closed indexT.dat, so it can be
                            // deleted here.
                            if (flag)
                            {
                                try
                                {
                                    File.Delete(IndexT);
                                    File.Move(IndexTPart, IndexT);
                                }
                                catch (Exception ex)
                                {
                                    writeLog(string.Format("#task#IndexT重命名失败=>{0}", ex.Message));
                                }

                            }
                            else
                            {
                                try
                                {
                                    // When top or fewer lines existed, every id has been returned,
                                    // so indexT.dat is removed completely instead of being
                                    // rewritten.
                                    File.Delete(IndexT);
                                }
                                catch (Exception ex)
                                {
                                    writeLog(string.Format("#task#IndexT删除失败=>{0}", ex.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#IndexT获取失败=>{0}", ex.Message));
                return ret;
            }
            finally { if (locked) { Monitor.Exit(_inxTLocker); } }
            return ret;
        }
        /// <summary>
        /// The output keeps the order of tids. Missing or empty files are skipped, and decryption
        /// errors are logged and skipped, but a JSON parse error is not caught here and reaches the
        /// caller.
        /// </summary>
        private List<WorkTask> ReadTaskFromDat(List<string> tids)
        {
            List<string> strList = new List<string>();
            foreach (var tid in tids)
            {
                if (File.Exists(dataDb(tid)))
                {
                    byte[] data = File.ReadAllBytes(dataDb(tid));
                    if (data.Length > 0)
                    {
                        strList.Add(Encoding.UTF8.GetString(data));
                    }
                }
            }

            List<string> DecTaskList = new List<string>();
            strList.ForEach(e =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(e))
                    {
                        string decrypted = AESHelper.Decrypt(e);
                        if (!string.IsNullOrEmpty(decrypted))
                        {
                            DecTaskList.Add(decrypted);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeLog(string.Format("恢复本地task失败,id:{0},异常:{1}", e, ex.Message));
                    return;
                }
            });

            //对解密数据进行JSON解析得到任务队列
            List<WorkTask> entityTaskList = new List<WorkTask>();
            DecTaskList.ForEach(t =>
            {
                entityTaskList.Add(t.FromJson<WorkTask>());
            });
            return entityTaskList;
        }
        private bool WriteTask2Dat(WorkTask task)
        {
            try
            {
                // FileMode.Create replaces any earlier backup of the same tid.
                using (FileStream fileStream = new FileStream(dataDb(task.tid), FileMode.Create))
                {
                    using (BinaryWriter wr = new BinaryWriter(fileStream, Encoding.UTF8))
                    {
                        string data = AESHelper.Encrypt(task.ToJson());
                        byte[] d = Encoding.UTF8.GetBytes(data);
                        // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix,
                        // so the file holds exactly the UTF-8 text that the readers decode.
                        wr.Write(d);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#任务[{0}]备份失败=>{1}", task.tid, ex.Message));
                return false;
            }
        }
        /// <summary>
        /// Returns null when the file is missing or empty, when decryption yields an empty string,
        /// or after any logged exception.
        /// </summary>
        private WorkTask ReadTaskFromDat(string tid)
        {
            try
            {
                WorkTask task = null;
                if (File.Exists(dataDb(tid)))
                {
                    byte[] data = File.ReadAllBytes(dataDb(tid));
                    string datastr = string.Empty;
                    string dDataStr = string.Empty;
                    if (data.Length > 0)
                    {
                        datastr = Encoding.UTF8.GetString(data);
                    }
                    if (string.IsNullOrEmpty(datastr))
                    {
                        return task;
                    }
                    dDataStr = AESHelper.Decrypt(datastr);
                    if (string.IsNullOrEmpty(dDataStr))
                    {
                        return task;
                    }
                    task = dDataStr.FromJson<WorkTask>();
                }
                return task;
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#任务[{0}]队列消费端读取本地数据失败=>{1}", tid, ex.Message));
                return null;
            }
        }
        /// <summary>
        /// A file that is already gone counts as success.
        /// </summary>
        private bool EaseDat(string tid)
        {
            try
            {
                if (File.Exists(dataDb(tid)))
                {
                    File.Delete(dataDb(tid));
                }
                return true;
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#擦除任务[{0}]失败=>{1}", tid, ex.Message));
                return false;
            }
        }
        /// <summary>
        /// Returns false when the data directory cannot be made, or when the index write or the
        /// backup write fails.
        /// </summary>
        private bool bakTask2db(WorkTask task)
        {
            if (!makeDbDir())
            {
                return false;
            }
            // A task restored from disk already has its .dat file, so nothing is rewritten.
            if (task.isFromPersistence)
            {
                return true;
            }
            // The index is written first. If that write fails, no .dat file is created and the
            // task is not queued.
            if (writeIndex(task.tid))
            {
                return WriteTask2Dat(task);
            }
            return false;
        }
        /// <summary>
        /// Both helpers catch and log their own errors, so this returns true unless something
        /// outside them throws.
        /// </summary>
        private bool easeDbbakTask(WorkTask task)
        {
            try
            {
                EaseDat(task.tid);
                WriteIndexT(task.tid);
                return true;
            }
            catch (Exception ex)
            {
                writeLog(string.Format("#task#任务[{0}]擦除失败=>{1}", task.tid, ex.Message));
                return false;
            }
        }

        #endregion

        /// <summary>
        /// 停止任务中心:释放三个定时器,之后不再取任务;再次start()即重新运行
        /// </summary>
        public bool End()
        {
            lock (_runLocker)
            {
                // The token is cleared before the timers are disposed, so any callback already
                // running sees a mismatch in takeTask and rearm. The null-conditional calls let
                // End() run even if start() was never called.
                _runToken = null;
                _dbTimer?.Dispose();
                _useTimer?.Dispose();
                _inxTimer?.Dispose();
            }
            return true;
        }
    }
}
