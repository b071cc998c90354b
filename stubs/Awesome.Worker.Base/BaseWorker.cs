// Stand-in for the maker's Awesome.Worker.Base: a worker that runs Elapsed every interval on its own timer.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _sync = new object();
        private Timer _timer;
        private int _running;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger = null)
        {
            Name = name;
            Interval = interval;
            Logger = logger ?? Log.Logger;
        }

        public string Name { get; }

        public TimeSpan Interval { get; }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        /// Запускает таймер (повторный вызов ничего не меняет).
        public void Start()
        {
            lock (_sync)
                _timer ??= new Timer(_ => Tick(), null, Interval, Interval);
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public virtual void Dispose() => Stop();

        private void Tick()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;
            try
            {
                Elapsed();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{WorkerName}] {Message}", Name, ex.Message);
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        }
    }
}
