using System;
using System.Threading.Tasks;

namespace LORSAVAN
{
    public static class AsyncHelpers
    {
        /// <summary>
        /// Runs the task on the thread pool and blocks until it ends; its exception is thrown as is.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> a_task)
        {
            return Task.Run(a_task).GetAwaiter().GetResult();
        }
    }
}
