/*
 * Runs named jobs on dedicated threads arranged in a tree below the static Root task, and each
 * task guards its child list with a lock on itself. Workers poll IsStop or block on WaitAny and
 * WaitStop, which are fed by two manual-reset events: Update signals only the wake event, while
 * Stop first stops every child and then signals both. A task whose thread has ended and that has
 * no children removes itself from its parent, and that check climbs the tree, taking locks from
 * child to parent. WaitEnd joins the children before the task itself, escalating from waiting to
 * Stop and optionally to aborting the thread.
 */
namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Logging;

    public class BrainTask : ITreeNode<BrainTask>, IDisposable
    {
        /// <summary>
        /// Built during class initialization before any other instance can exist, so it gets task
        /// id 1.
        /// </summary>
        public static BrainTask Root = new BrainTask("Root");

        private static int _taskCount;

        /// <summary>
        /// Thread propre au braintask que l'on manipule
        /// </summary>
        private Thread _selfThread;

        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// Runs on the task's own thread after the job returns or throws, before the task tries to
        /// leave its parent.
        /// </summary>
        public ThreadStart OnEndTask { get => _execOnEnd; set => _execOnEnd = value; }
        /// <summary>
        /// Runs on the thread that calls Stop, before any child is stopped; if it throws, the
        /// children and this task's stop state stay untouched and only the exception is logged.
        /// </summary>
        public ThreadStart OnStopTask { get => _execOnStop; set => _execOnStop = value; }

        /// <summary>
        /// l'id de la tache, utile pour les logs
        /// </summary>
        private readonly int _taskId;
        private readonly ManualResetEvent _selfStopEvent;
        private readonly ManualResetEvent _selfWakeEvent;

        private ThreadStart _execOnEnd;
        private ThreadStart _execOnStop;
        /// <summary>
        /// La tache parente
        /// </summary>
        private BrainTask _parent;
        /// <summary>
        /// Les taches enfants
        /// </summary>
        private readonly List<BrainTask> _childs = new List<BrainTask>();
        /// <summary>
        /// Le nom de la tache, utile pour les logs
        /// </summary>
        private string _name;
        /// <summary>
        /// Set before the end callback runs, so IsRunning is already false while the thread is
        /// still finishing OnEnd, which lets the task remove itself from its own thread.
        /// </summary>
        private bool _ended = false;
        private bool _shouldStop = false;
        private bool _shouldUpdate = false;


        private BrainTask(string name)
        {
            _taskId = Interlocked.Increment(ref _taskCount);
            _name = name;
            _parent = null;
            _selfStopEvent = new ManualResetEvent(false);
            _selfWakeEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Ajoute une sous tâche à cette tâche
        /// </summary>
        /// <param name="name">Nom de la tâche</param>
        /// <returns>la sub BrainTask</returns>
        public BrainTask AddBrainTask(string name)
        {
            lock (this)
            {
                // The new child has no thread and stays in the list until something calls
                // CheckSelfRemove on it, such as the end of a job it runs or WaitEnd.
                var bt = new BrainTask(name);
                _childs.Add(bt);
                bt._parent = this;
                return bt;
            }
        }

        private void CheckSelfRemove()
        {
            lock (this)
            {
                // A task that was never started, or whose job has ended, counts as not running;
                // Root has no parent and is never removed.
                if (!IsRunning() && _childs.Count == 0)
                {
                    _parent?.Remove(this);
                }
            }
        }

        private void Remove(BrainTask old)
        {
            lock (this)
            {
                _childs.Remove(old);
                // The parent may now be empty and idle as well, so the check repeats one level up
                // while this lock is still held.
                CheckSelfRemove();
            }
        }

        /// <summary>
        /// Indique si la thread est active ou non
        /// </summary>
        /// <returns>true si la thread est active, false si non</returns>
        public bool IsRunning()
        {
            // All three must hold: a thread was created, it has not exited, and OnEnd has not yet
            // flagged the end.
            return _selfThread != null && _selfThread.IsAlive && !_ended;
        }

        private void OnEnd()
        {
            _ended = true;
            _execOnEnd?.Invoke();
            CheckSelfRemove();
        }

        public void Update()
        {
            _shouldUpdate = true;
            _selfWakeEvent.Set();
        }

        public void Stop()
        {
            try
            {
                LoggerManager.Log.Write(LoggerLevel.Trace,
                    $"Task {this} raising stop event !");
                _execOnStop?.Invoke();

                // Snapshot under the lock, because other threads can change _childs while this runs.
                BrainTask[] childs;
                lock (this)
                    childs = _childs.ToArray();
                foreach (var f in childs)
                {
                    f?.Stop();
                }

                // The own flag and events are set only after every child was sent the request, so
                // a worker woken here knows its children already got it too.
                _shouldStop = true;
                _selfStopEvent.Set();
                _selfWakeEvent.Set();
            }
            catch (Exception e)
            {
                LoggerManager.Log.Fatal(new BrainTaskException(this, "Stop request caused an exception !", e));
            }
        }

        /// <summary>
        /// The watcher runs as a child task. It stops this task once the delay is over, or at once
        /// when this task or the watcher is stopped, whether or not the task ended by then.
        /// </summary>
        public void SetTimeout(int msTimeout)
        {
            // As a child, the watcher keeps this task in its parent's list and is joined by
            // WaitEnd until it ends; a delay of -1 waits without limit.
            var watcher = AddBrainTask("Braintask TimeOut");
            watcher.Start(
                () =>
                    {
                        watcher.WaitStop(msTimeout);
                        Stop();
                    });
        }

        public void ClearUpdate()
        {
            // After Stop, IsUpdate is false, so the wake event stays set and WaitAny keeps
            // returning true at once.
            if (IsUpdate())
            {
                _shouldUpdate = false;
                _selfWakeEvent.Reset();
            }
        }

        public void Reset()
        {
            // Start does not clear these, so a task stopped earlier keeps reporting IsStop and
            // waking at once until Reset is called.
            _shouldUpdate = false;
            _shouldStop = false;
            _selfWakeEvent.Reset();
            _selfStopEvent.Reset();
        }

        public bool WaitAny(TimeSpan time)
        {
            // True when Update or Stop signalled, false on timeout; the event stays set until
            // ClearUpdate or Reset clears it.
            return _selfWakeEvent.WaitOne(time);
        }

        public bool WaitAny(int time)
        {
            return _selfWakeEvent.WaitOne(time);
        }

        public bool WaitStop(int time)
        {
            return _selfStopEvent.WaitOne(time);
        }

        public bool IsUpdate()
        {
            return !_shouldStop && _shouldUpdate;
        }

        public bool IsStop()
        {
            return _shouldStop;
        }

        /// <summary>
        /// Démarre la tâche en attachant le travail à faire à la tâche
        /// </summary>
        /// <param name="job">Une thread sur la methode a lancer</param>
        /// <param name="prior">La priorité du braintask</param>
        public void Start(ThreadStart job, ThreadPriority prior = ThreadPriority.Normal)
        {
            if (IsRunning())
            {
                throw new BrainTaskException(this, "Can not start an ongoing BrainTask !");
            }

            var wrap = new ThreadStart(
                () =>
                    {
                        LoggerManager.Log.Write(LoggerLevel.Trace, $"Task {this} starting.");
                        try
                        {
                            job();
                        }
                        catch (SystemException e)
                        {
                            // Both catches log and swallow the exception, so OnEnd still runs; the
                            // tree is printed only when the output level is Debug or lower.
                            LoggerManager.Log.Write(LoggerLevel.Error, new BrainTaskException(this, "Exception caught by braintask :\r\n", e));

                            if (LoggerManager.Log.GetOutputLevel() <= LoggerLevel.Debug)
                            {
                                TreeNodeDisplayer<BrainTask>.PrintVert(Root);
                            }
                        }
                        catch (Exception e)
                        {
                            LoggerManager.Log.Write(LoggerLevel.Fatal, new BrainTaskException(this, "Exception caught by braintask :\r\n", e));

                            if (LoggerManager.Log.GetOutputLevel() <= LoggerLevel.Debug)
                            {
                                TreeNodeDisplayer<BrainTask>.PrintVert(Root);
                            }
                        }

                        LoggerManager.Log.Write(LoggerLevel.Trace, $"Task {this} ended.");

                        OnEnd();
                    });
            // Without this, a restarted task would keep the end flag of its previous run and
            // IsRunning would stay false.
            _ended = false;
            _selfThread = new Thread(wrap)
                              {
                                  Name = _name,
                                  Priority = prior
                              };
            _selfThread.Start();
        }

        public bool WaitEnd(TimeSpan? timeOut = null, bool shouldKill = false, bool isSilent = false)
        {
            if (timeOut == null)
            {
                // Each Join below uses the full delay: with the default 5 s, a task that ignores
                // Stop waits 5 s, then 5 s more after Stop, and with shouldKill 5 s after the
                // abort, about 15 s on top of the time taken by its children one after another.
                timeOut = new TimeSpan(0, 0, 5);
            }

            var result = true;
            BrainTask[] childs;
            // Joined from a snapshot, because children that finish remove themselves from the list
            // during the loop.
            lock (this)
                childs = _childs.ToArray();
            foreach (var bt in childs)
            {
                result &= bt.WaitEnd(timeOut, shouldKill, isSilent);
            }

            if (IsRunning())
            {
                // Only this first join counts toward the result, so a task that ends only after
                // the Stop below still makes WaitEnd return false.
                var res = _selfThread.Join((TimeSpan)timeOut);
                result &= res;

                if (IsRunning())
                {
                    Stop();
                    if (!isSilent)
                    {
                        LoggerManager.Log.Warning($"{this} could not stop in the given delay, waiting a bit more !");
                    }

                    res = _selfThread.Join((TimeSpan)timeOut);
                    if (!res)
                    {
                        if (shouldKill)
                        {
                            _selfThread.Interrupt();
                            _selfThread.Abort();
                            _selfThread.Join((TimeSpan)timeOut);
                            if (_selfThread.IsAlive)
                            {
                                LoggerManager.Log.Fatal(new BrainTaskException(
                                    this, "It seems like I can not be killed, am I a zombie ?"));
                                TreeNodeDisplayer<BrainTask>.PrintVert(Root);
                            }

                            CheckSelfRemove();
                            if (!isSilent)
                            {
                                LoggerManager.Log.Warning($"{this} was brutally murdered !");
                            }
                            else
                            {
                                LoggerManager.Log.Info($"{this} was brutally murdered !");
                            }
                        }
                        else
                        {
                            if (!isSilent)
                            {
                                LoggerManager.Log.Info($"{this} was not stopped (still running) ...");
                            }
                        }
                    }
                    else
                    {
                        if (!isSilent)
                        {
                            LoggerManager.Log.Info($"{this} managed to reach its end !");
                        }
                    }
                }
            }

            // A task that was never started, or has ended, leaves its parent here once its
            // children are gone.
            CheckSelfRemove();

            // Once the whole tree is empty, Root's own stop and update state is cleared, so IsStop
            // and WaitAny on Root no longer report the earlier request.
            if (this == Root && !GetChilds().Any())
            {
                Reset();
            }

            return result;
        }

        public override string ToString()
        {
            // Shows [NODE] until a thread is assigned and [BUSY] from then on, even after the job
            // ended; Root before any start prints as "[NODE]1 Root".
            if (_selfThread == null)
            {
                return "[NODE]" + _taskId + " " + Name;
            }

            return "[BUSY]" + _taskId + " " + Name;
        }

        public BrainTask GetValue()
        {
            return this;
        }

        public void SetValue(BrainTask val)
        {
            _name = val._name;
        }

        public ITreeNode<BrainTask> AddChild()
        {
            return AddBrainTask("empty task");
        }

        public List<ITreeNode<BrainTask>> GetChilds()
        {
            lock (this)
                return _childs.Cast<ITreeNode<BrainTask>>().ToList();
        }

        public ITreeNode<BrainTask> GetParent()
        {
            return _parent;
        }

        protected virtual void Dispose(bool dispose)
        {
            // Only the two events are released; the thread is not stopped and the task stays in
            // its parent's list, so a later Update, Stop or wait would use disposed events.
            _selfStopEvent.Dispose();
            _selfWakeEvent.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
