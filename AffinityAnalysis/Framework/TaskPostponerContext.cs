/*
 * Collects the tasks started while one or more nested contexts are open and, when the outermost
 * context closes, waits for all of them before running the actions that child users registered.
 * StartTaskContext raises a counter and creates a fresh list on the first open; OnNewTask records
 * tasks while the counter is above zero; disposing the returned object lowers it. When the count
 * reaches zero the list is copied and cleared under the lock, and each registered action is queued
 * after Task.WhenAll, then started on the scheduler chosen at construction. Children from
 * CreateChild forward to this object and each register one action, keyed by the child.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AffinityAnalysis.Framework {
    public class TaskPostponerContext {
        private readonly object _tasksLock = new object();
        private int _counter;
        private readonly TaskScheduler _scheduler;
        private List<Task> _tasks;
        private readonly Dictionary<ITaskPosponerUser, Action> _userActionDict; 

        public TaskPostponerContext() : this(FindCurrentTaskScheduler()) { }

        public TaskPostponerContext(TaskScheduler taskScheduler) {
            _scheduler = taskScheduler;
            _userActionDict = new Dictionary<ITaskPosponerUser, Action>();
        }

        private static TaskScheduler FindCurrentTaskScheduler() {
            // Uses the current synchronization context's scheduler when one is set, otherwise
            // TaskScheduler.Current.
            return SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;
        }

        public void OnNewTask(Task task) {
            lock (_tasksLock) {
                // Tasks reported while no context is open are not kept.
                if (_counter > 0) {
                    _tasks.Add(task);    
                }    
            }
        }

        public IDisposable StartTaskContext() {
            lock (_tasksLock) {    
                ++_counter;
                if (_counter == 1) {
                    _tasks = new List<Task>();
                }
            }

            return new ContextCounterDisposable(this);
        }

        public ITaskPosponerUser CreateChild() {
            return new ChildTaskPosponerContext(this);
        }

        private void RegisterChild(ITaskPosponerUser child, Action action) {
            // A second RegisterAction from the same child keeps the first action.
            if (!_userActionDict.ContainsKey(child)) {
                _userActionDict.Add(child, action);    
            }
        }

        private void UnregisterChild(ITaskPosponerUser child) {
            _userActionDict.Remove(child);
        }

        private void ContextFinished() {
            List<Task> tasksToWait = null;

            lock (_tasksLock) {
                --_counter;
                
                if (_counter == 0) {
                    tasksToWait = new List<Task>(_tasks);
                    _tasks.Clear();
                }
            }

            if (tasksToWait != null) {
                // With an empty list WhenAll is already complete, so the actions start right away.
                var task = Task.WhenAll(tasksToWait);

                foreach (var pair in _userActionDict) {
                    task.ContinueWith(antecendent => CallAction(pair.Value), TaskScheduler.Default);
                }    
            }
        }

        private Task CallAction(Action actionToPostpone) {
            return Task.Factory.StartNew(
                actionToPostpone,
                new CancellationToken(),
                TaskCreationOptions.AttachedToParent, _scheduler);
        }


        private class ContextCounterDisposable : IDisposable {
            private readonly TaskPostponerContext _taskPostponerContext;

            public ContextCounterDisposable(TaskPostponerContext taskPostponerContext) {
                _taskPostponerContext = taskPostponerContext;
            }

            public void Dispose() {
                _taskPostponerContext.ContextFinished();
            }
        }

        private class ChildTaskPosponerContext : ITaskPosponerUser, IDisposable {
            private readonly TaskPostponerContext _taskPostponerContext;

            public ChildTaskPosponerContext(TaskPostponerContext taskPostponerContext) {
                _taskPostponerContext = taskPostponerContext;
            }

            public void OnNewTask(Task task) {
                _taskPostponerContext.OnNewTask(task);
            }

            public IDisposable StartTaskContext() {
                return _taskPostponerContext.StartTaskContext();
            }

            public void RegisterAction(Action action) {
                _taskPostponerContext.RegisterChild(this, action);
            }

            public void Dispose() {
                _taskPostponerContext.UnregisterChild(this);
            }
        }
    }
}
