using System;
using System.Threading;
using System.Threading.Tasks;

namespace Efk.Common.Wpf
{
    public static class SynchronizationContextExtensions
    {
        /// <summary>
        /// Runs the action on the given context once the delay has passed.
        /// </summary>
        public static void Post(this SynchronizationContext context, TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(t => context.Post(state => action(), null), TaskScheduler.Default);
        }
    }
}
