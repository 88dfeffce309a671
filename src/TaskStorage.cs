using System;
using System.Collections.Generic;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Internal class.
	/// </summary>
	/// Container to store the list of tasks.
	internal sealed class TaskStorage
    {
        /// <summary>
        /// Registers task.
        /// </summary>
        /// <param name="task">The instance of task.</param>
        public void registerTask(Task task)
        {
            // A null task is ignored instead of being reported as an error.
            if (task == null)
                return;

            // The dictionary is used as a set and also serves as the lock, so calls from several
            // threads are serialized.
            lock (mTasks)
            {
                // Registering the same task twice has no effect.
                if (mTasks.ContainsKey(task))
                    return;
                mTasks.Add(task, null);
            }
        }

        /// <summary>
        /// Unregisters task.
        /// </summary>
        /// <param name="task">The instance of task.</param>
        public void unregisterTask(Task task)
        {
            if (task == null)
                return;

            lock (mTasks)
            {
                mTasks.Remove(task);
            }
        }

		/// <summary>
		/// Removes all tasks. Do not delete task objects.
		/// </summary>
        public void clear()
        {
            lock (mTasks)
            {
                // Only the references are dropped; the tasks are not disposed.
                mTasks.Clear();
            }
        }

        private Dictionary<Task, Object> mTasks = new Dictionary<Task, Object>();
    }
}
