/*
 * Extension methods that run a one-argument action on a WPF Dispatcher after a delay timed off the
 * UI thread. Delay blocks its continuation until the action has run; DelayWithPriority only queues
 * it, at ApplicationIdle by default.
 */
using System.Windows.Threading;

namespace OffShoot.UiUtils
{
    public static class DispatcherExtensions
    {
        public static void Delay(this Dispatcher disp, int delayMs, Action<object> action, object parm = null)
        {
            Task.Delay(delayMs).ContinueWith(t =>
            {
                disp.Invoke(action, parm);
            });
        }

        public static void DelayWithPriority(this Dispatcher disp, int delayMs, Action<object> action, object parm = null, DispatcherPriority priority = DispatcherPriority.ApplicationIdle)
        {
            Task.Delay(delayMs).ContinueWith(t =>
            {
                disp.BeginInvoke(action, priority, parm);
            });
        }

        public static async Task DelayAsync(this Dispatcher disp, int delayMs, Action<object> action, object parm = null, DispatcherPriority priority = DispatcherPriority.ApplicationIdle)
        {
            await Task.Delay(delayMs);
            // Awaiting the DispatcherOperation makes the returned task finish only after the
            // action has run.
            await disp.BeginInvoke(action, priority, parm);
        }
    }
}
