using System;
using System.Threading.Tasks;

namespace AffinityAnalysis.Framework
{
    /* the TaskPosponerUser
     * User has to react and call our method
     * */
    public interface ITaskPosponerUser : IDisposable
    {
        /// <summary>
        /// add an Task that will be executed later
        /// </summary>
        void OnNewTask(Task task);
        /// <summary>
        /// starts the context so we know if we need to postpone work
        /// </summary>
        IDisposable StartTaskContext();
        /// <summary>
        /// registers an action that gets executed when the context starts
        /// </summary>
        void RegisterAction(Action action);
    }
}
