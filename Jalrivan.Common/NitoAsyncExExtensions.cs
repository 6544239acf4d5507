/*
 * Adds timed waits to the Nito.AsyncEx auto-reset and manual-reset events, turning a timeout into
 * a false result instead of an exception.
 */
using Nito.AsyncEx;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalrivan.Common
{
    public static class NitoAsyncExExtensions
    {
        public static async Task<bool> WaitAsync(this AsyncAutoResetEvent ev, TimeSpan waitTime)
        {
            try
            {
                using CancellationTokenSource tokenSource = new CancellationTokenSource(waitTime);
                // The token cancels itself after waitTime, and the resulting
                // OperationCanceledException becomes false. A waitTime that is negative and not
                // Timeout.InfiniteTimeSpan makes the constructor throw
                // ArgumentOutOfRangeException, which is not caught.
                await ev.WaitAsync(tokenSource.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        public static async Task<bool> WaitAsync(this AsyncManualResetEvent ev, TimeSpan waitTime)
        {
            try
            {
                using CancellationTokenSource tokenSource = new CancellationTokenSource(waitTime);
                await ev.WaitAsync(tokenSource.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}
