/*
 * Runs background jobs configured in the 'tasks' section of the web configuration.
 * TasksSectionHandler reads that section into a TasksSettings holding one TaskSettings per task
 * element, and the singleton TaskEngine turns each into a TaskLauncher, which creates the job
 * object by type name. Single-threaded jobs share one engine timer and run one after another at
 * the section's interval, while each of the others gets its own timer at its own interval. A timer
 * is paused while its jobs run and restarted once they finish, so the next interval counts from
 * the end of the run.
 */
namespace WebDKS
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.Threading;
    using System.Web.Configuration;
    using System.Web.Hosting;
    using System.Xml;

    internal class Tasks
    {
        /// <summary>
        /// Settings of one task element; Seconds is read only for tasks that are not
        /// single-threaded.
        /// </summary>
        public class TaskSettings
        {
            public bool Enabled;
            public bool IsSingleThreaded;
            public string Name;
            public int Seconds;
            public string Type;
            public XmlNodeList XmlParameters;

            public TaskSettings()
            {
                this.Name = "";
                this.Type = "";
                this.Enabled = true;
                this.IsSingleThreaded = true;
                this.Seconds = 0;
                this.XmlParameters = null;
            }
        }

        public sealed class TaskEngine
        {
            private bool isStarted;
            private bool _isRunning;
            /// <summary>
            /// Created lazily by Instance while holding padlock.
            /// </summary>
            private static Tasks.TaskEngine taskengine = null;
            private Dictionary<string, Tasks.TaskLauncher> taskList;
            private static readonly object padlock = new object();
            /// <summary>
            /// Period of the shared timer in milliseconds; 60000 until Start reads the section.
            /// </summary>
            private int Interval;
            private Timer singleTimer;

            private TaskEngine()
            {
                this.taskList = new Dictionary<string, Tasks.TaskLauncher>();
                this.Interval = 60000;
            }

            public void Start()
            {
                // isStarted is set before the lock is taken, so only the first call gets past this
                // check; the Count check also keeps an already filled list from being loaded
                // twice.
                if (!this.isStarted)
                {
                    this.isStarted = true;
                    lock (padlock)
                    {
                        if (this.taskList.Count == 0)
                        {
                            Tasks.TasksSettings section = (Tasks.TasksSettings) WebConfigurationManager.GetSection("tasks");
                            if (section.Enabled)
                            {
                                if (section.IsSingleThreaded)
                                {
                                    // Converts section seconds to milliseconds, so 30 gives 30000.
                                    this.Interval = section.Seconds * 0x3e8;
                                }
                                foreach (Tasks.TaskSettings settings2 in section.Tasks)
                                {
                                    // When two tasks share a name, only the first is kept.
                                    if (!this.taskList.ContainsKey(settings2.Name))
                                    {
                                        Tasks.TaskLauncher launcher = new Tasks.TaskLauncher(settings2);
                                        this.taskList.Add(settings2.Name, launcher);
                                        // Tasks not marked single-threaded start their own timers
                                        // right away; single-threaded ones wait for the shared
                                        // timer.
                                        if (!launcher.SingleThreaded)
                                        {
                                            launcher.InitializeTimer();
                                        }
                                    }
                                }
                                if (section.IsSingleThreaded)
                                {
                                    // The first shared pass happens one interval after Start, not
                                    // immediately.
                                    this.singleTimer = new Timer(new TimerCallback(this.call_back), null, this.Interval, this.Interval);
                                }
                            }
                        }
                    }
                }
            }

            public void Stop()
            {
                if (this.isStarted)
                {
                    lock (padlock)
                    {
                        // Disposing each launcher stops its own timer; the shared timer is stopped
                        // afterwards.
                        foreach (Tasks.TaskLauncher launcher in this.taskList.Values)
                        {
                            launcher.Dispose();
                        }
                        this.taskList.Clear();
                        if (this.singleTimer != null)
                        {
                            this.singleTimer.Dispose();
                            this.singleTimer = null;
                        }
                    }
                }
            }

            private void call_back(object state)
            {
                // _isRunning skips a tick that arrives while a pass is still going. Change(-1, -1)
                // stops the timer for the pass, and the restart afterwards makes the next pass
                // begin a full interval after this one ends.
                if (!this._isRunning)
                {
                    this._isRunning = true;
                    this.singleTimer.Change(-1, -1);
                    foreach (Tasks.TaskLauncher launcher in this.taskList.Values)
                    {
                        // Only enabled single-threaded launchers run here, in dictionary order.
                        if (launcher.Enabled && launcher.SingleThreaded)
                        {
                            launcher.RunTask();
                        }
                    }
                    this.singleTimer.Change(this.Interval, this.Interval);
                    this._isRunning = false;
                }
            }



            /// <summary>
            /// Returns the live dictionary, not a copy.
            /// </summary>
            public Dictionary<string, Tasks.TaskLauncher> CurrentJobs
            {
                get
                {
                    return this.taskList;
                }
            }

            public bool IsTaskEnabled(string taskName)
            {
                return ((this.taskList.ContainsKey(taskName) && this.taskList[taskName].Enabled));
            }

            public static Tasks.TaskEngine Instance
            {
                get
                {
                    lock (padlock)
                    {
                        if (taskengine == null)
                        {
                            taskengine = new Tasks.TaskEngine();
                        }
                        return taskengine;
                    }
                }
            }
        }

        public class TaskLauncher : IDisposable
        {
            public bool Enabled
            {
                get
                {
                    return settings.Enabled;
                }
            }

            protected int Interval
            {
                get
                {
                    return (settings.Seconds * 1000);
                }
            }

            public bool IsRunning
            {
                get
                {
                    return isRunning;
                }
            }

            public TaskSettings settings;
            private bool disposed;
            private bool isRunning;
            private Tasks.ITask task;
            private Timer timer;
            private Type taskType;

            public Type TaskType
            {
                get
                {
                    return this.taskType;
                }
            }

            public string Name
            {
                get
                {
                    return settings.Name;
                }
            }

            public bool SingleThreaded
            {
                get
                {
                    return settings.IsSingleThreaded;
                }
            }

            /// <summary>
            /// task.Type must be a name Type.GetType can resolve, usually assembly-qualified, and
            /// the type needs a public parameterless constructor and must implement ITask, or
            /// construction throws.
            /// </summary>
            public TaskLauncher(Tasks.TaskSettings task)
            {
                this.taskType = Type.GetType(task.Type);
                settings = task;
                this.task = (Tasks.ITask)Activator.CreateInstance(this.taskType);
            }

            /// <summary>
            /// Exceptions from the job are swallowed, so one failing job neither stops the shared
            /// pass nor kills the launcher's timer.
            /// </summary>
            public virtual void RunTask()
            {
                isRunning = true;
                try
                {
                    task.Run(settings.XmlParameters);
                }
                catch
                {
                }
                isRunning = false;
            }

            /// <summary>
            /// Creates the timer only once and only for an enabled task; the first run comes one
            /// interval after this call.
            /// </summary>
            public void InitializeTimer()
            {
                if ((timer == null) && this.Enabled)
                {
                    timer = new Timer(new TimerCallback(this.timer_Callback), null, this.Interval, this.Interval);
                }
            }

            private void timer_Callback(object state)
            {
                // Enabled reads the shared settings object, so a task disabled during its run gets
                // its timer disposed instead of restarted.
                if (this.Enabled)
                {
                    timer.Change(-1, -1);
                    this.RunTask();
                    if (this.Enabled)
                    {
                        timer.Change(this.Interval, this.Interval);
                    }
                    else
                    {
                        this.Dispose();
                    }
                }
            }

            /// <summary>
            /// The disposed flag makes repeated calls do nothing.
            /// </summary>
            public void Dispose()
            {
                if ((timer != null) && !this.disposed)
                {
                    lock (this)
                    {
                        timer.Dispose();
                        timer = null;
                        this.disposed = true;
                    }
                }
            }
        }

        public interface ITask
        {
            void Run(XmlNodeList parameters);
        }

        /// <summary>
        /// Seconds stays at 60 when the section is not single-threaded, because the handler reads
        /// it only in the single-threaded case.
        /// </summary>
        public class TasksSettings
        {
            public Collection<TaskSettings> Tasks;
            public bool IsSingleThreaded;
            internal int Seconds;
            internal bool Enabled;

            public TasksSettings()
            {
                this.IsSingleThreaded = true;
                this.Enabled = true;
                this.Seconds = 60;
                this.Tasks = new Collection<Tasks.TaskSettings>();
            }
        }

        /// <summary>
        /// Every attribute read here must be present, or the Value access throws; bool.Parse
        /// accepts 'true' and 'false' in any case. Section seconds are read only when the section's
        /// isSingleThreaded is true, and task seconds only when the task's is false.
        /// </summary>
        private class TasksSectionHandler : IConfigurationSectionHandler
        {
            object IConfigurationSectionHandler.Create(object parent, object configContext, XmlNode section)
            {
                Tasks.TasksSettings settings = new Tasks.TasksSettings();
                settings.IsSingleThreaded = bool.Parse(section.Attributes["isSingleThreaded"].Value);
                if (settings.IsSingleThreaded)
                {
                    settings.Seconds = int.Parse(section.Attributes["seconds"].Value);
                }
                settings.Enabled = bool.Parse(section.Attributes["enabled"].Value);
                foreach (XmlNode node in section.ChildNodes)
                {
                    // Only element children are tasks; comments and text nodes are skipped.
                    if (node.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    Tasks.TaskSettings item = new Tasks.TaskSettings();
                    item.Name = node.Attributes["name"].Value;
                    item.Type = node.Attributes["type"].Value;
                    item.IsSingleThreaded = bool.Parse(node.Attributes["isSingleThreaded"].Value);
                    item.Enabled = bool.Parse(node.Attributes["enabled"].Value);
                    if (!item.IsSingleThreaded)
                    {
                        item.Seconds = int.Parse(node.Attributes["seconds"].Value);
                    }
                    // The task element's children are passed unchanged to ITask.Run as its
                    // parameters.
                    item.XmlParameters = node.ChildNodes;
                    settings.Tasks.Add(item);
                }
                return settings;
            }
        }
    }
}
