using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyviRix.Tests {
    /// <summary>
    /// Runs every test body on one STA thread with a WindowsFormsSynchronizationContext, so forms
    /// and their async continuations share a message loop.
    /// </summary>
    static class Gui {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>(); static Exception broken;
        static Gui() {
            var thread = new Thread(() => {
                // A display that cannot be opened fails every test instead of stopping the thread.
                try { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); } catch (Exception error) { broken = error; }
                foreach (var job in queue.GetConsumingEnumerable()) job();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
        }
        internal static void Run(Action body) {
            Exception failure = null; var done = new ManualResetEventSlim();
            queue.Add(() => { try { if (broken != null) throw broken; body(); } catch (Exception error) { failure = error; } finally { done.Set(); } });
            done.Wait();
            if (failure != null) throw new Exception(failure.Message, failure);
        }
        /// <summary>
        /// Pumps the message loop until the condition holds, failing after the given time.
        /// </summary>
        internal static void Until(Func<bool> ready, int milliseconds = 8000) {
            var watch = Stopwatch.StartNew();
            while (!ready()) { if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Condition not reached"); Application.DoEvents(); Thread.Sleep(5); }
            Application.DoEvents();
        }
        /// <summary>
        /// Waits for a task while pumping the message loop, so its continuations can run.
        /// </summary>
        internal static T Wait<T>(System.Threading.Tasks.Task<T> task) { Until(() => task.IsCompleted, 15000); return task.GetAwaiter().GetResult(); }
    }
}
