// Stand-in of the phone platform: the UI thread, a queue of work and its timers.
using Microsoft.Maui.Dispatching;

namespace HeadlessPlatform
{
    /// <summary>
    /// The one UI thread of the process: runs posted work in order and timed work when due. Its
    /// SynchronizationContext brings awaits started on it back to it.
    /// </summary>
    public class UiThread : IDispatcher, IDispatcherProvider
    {
        static UiThread current;
        readonly object gate = new object();
        readonly Queue<Action> queue = new Queue<Action>();
        readonly List<(DateTime due, long order, Action action)> timed = new List<(DateTime, long, Action)>();
        long order;
        readonly Thread thread;

        public static UiThread Current
        {
            get
            {
                lock (typeof(UiThread))
                    return current ??= new UiThread();
            }
        }

        UiThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        /// <summary>
        /// Any thread, the UI thread or a worker, gets this one dispatcher in this stub, whereas
        /// MAUI gives null on a thread that has no dispatcher of its own.
        /// </summary>
        public IDispatcher GetForCurrentThread() => this;

        public bool Dispatch(Action action)
        {
            lock (gate)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(gate);
            }
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            lock (gate)
            {
                timed.Add((DateTime.UtcNow + delay, order++, action));
                Monitor.PulseAll(gate);
            }
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        /// <summary>Runs func on the UI thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (!IsDispatchRequired)
                return func();
            var done = new TaskCompletionSource<T>();
            Dispatch(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            while (true)
            {
                Action next = null;
                lock (gate)
                {
                    while (next == null)
                    {
                        var now = DateTime.UtcNow;
                        int due = -1;
                        for (int i = 0; i < timed.Count; i++)
                            if (timed[i].due <= now && (due < 0 || timed[i].order < timed[due].order))
                                due = i;
                        if (due >= 0)
                        {
                            next = timed[due].action;
                            timed.RemoveAt(due);
                        }
                        else if (queue.Count > 0)
                            next = queue.Dequeue();
                        else
                        {
                            var wait = timed.Count == 0 ? Timeout.InfiniteTimeSpan : timed.Min(t => t.due) - now;
                            Monitor.Wait(gate, wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
                        }
                    }
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    // Where a phone would crash, the run goes on and shows the exception.
                    Screen.Show("error: " + e);
                }
            }
        }

        class Context : SynchronizationContext
        {
            readonly UiThread ui;

            public Context(UiThread ui) { this.ui = ui; }

            public override void Post(SendOrPostCallback d, object state) => ui.Dispatch(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => ui.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        class Timer : IDispatcherTimer
        {
            readonly UiThread ui;
            int generation;

            public Timer(UiThread ui) { this.ui = ui; }

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning { get; private set; }
            public event EventHandler Tick;

            public void Start()
            {
                if (IsRunning)
                    return;
                IsRunning = true;
                Schedule(++generation);
            }

            public void Stop()
            {
                IsRunning = false;
                generation++;
            }

            void Schedule(int gen)
            {
                ui.DispatchDelayed(Interval, () =>
                {
                    if (gen != generation)
                        return;
                    if (!IsRepeating)
                        IsRunning = false;
                    Tick?.Invoke(this, EventArgs.Empty);
                    if (IsRunning && gen == generation)
                        Schedule(gen);
                });
            }
        }
    }
}
