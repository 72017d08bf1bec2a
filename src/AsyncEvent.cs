using System;
using System.Threading.Tasks;

namespace Shared
{
    /// <summary>
    /// Raises an event whose handlers return tasks: the handlers run one after the other, each
    /// awaited before the next. A null event does nothing.
    /// </summary>
    public static class AsyncEvent
    {
        public static async Task InvokeAsync(Func<Task> handlers)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Func<Task> handler in handlers.GetInvocationList())
            {
                await handler().ConfigureAwait(false);
            }
        }

        public static async Task InvokeAsync<T>(Func<T, Task> handlers, T argument)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                await handler(argument).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// True when any handler answers true.
        /// </summary>
        public static async Task<bool> InvokeAsync(Func<Task<bool>> handlers)
        {
            var result = false;
            if (handlers == null)
            {
                return result;
            }
            foreach (Func<Task<bool>> handler in handlers.GetInvocationList())
            {
                result |= await handler().ConfigureAwait(false);
            }
            return result;
        }
    }
}
