using Nito.Disposables;
using System;
using System.Diagnostics;

namespace Jalrivan.Common
{
    /// <summary>
    /// Counts and times the runs measured by Measure: each run lasts until the returned object is
    /// disposed.
    /// </summary>
    public class ExecutionTimeMeasurement
    {
        private readonly object syncRoot = new object();
        private readonly ExecutionStatistics statistics = new ExecutionStatistics();

        public IDisposable Measure()
        {
            var stopwatch = Stopwatch.StartNew();
            return Disposable.Create(() => Add(stopwatch.Elapsed));
        }

        public ExecutionStatistics Statistics
        {
            get
            {
                lock (syncRoot)
                {
                    return new ExecutionStatistics
                    {
                        Count = statistics.Count,
                        Total = statistics.Total,
                        Max = statistics.Max,
                        Last = statistics.Last,
                    };
                }
            }
        }

        private void Add(TimeSpan elapsed)
        {
            lock (syncRoot)
            {
                statistics.Count++;
                statistics.Total += elapsed;
                statistics.Last = elapsed;
                if (elapsed > statistics.Max)
                {
                    statistics.Max = elapsed;
                }
            }
        }
    }

    public class ExecutionStatistics
    {
        public long Count { get; set; }
        public TimeSpan Total { get; set; }
        public TimeSpan Max { get; set; }
        public TimeSpan Last { get; set; }
        public TimeSpan Average => Count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(Total.Ticks / Count);
    }
}
