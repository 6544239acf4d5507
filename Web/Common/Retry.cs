/*
 * Runs an action until it succeeds, up to retryCount attempts with a fixed sleep after each
 * failure, and returns the first successful result.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Web.Common
{
    public static class Retry
    {
        public static void Do(Action action, TimeSpan retryInterval, int retryCount = 3)
        {
            // Wraps the void action in a function that returns null, so both forms share one retry
            // loop.
            Do<object>(
                () =>
                    {
                        action();
                        return null;
                    },
                retryInterval,
                retryCount);
        }

        public static T Do<T>(Func<T> action, TimeSpan retryInterval, int retryCount = 3)
        {
            var exceptions = new List<Exception>();

            for (int retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    // The sleep also follows the final failure, before the aggregate is thrown.
                    Thread.Sleep(retryInterval);
                }
            }

            // With retryCount 3 and three failures, the aggregate holds all three errors. A count
            // of 0 or less throws an empty aggregate without ever calling the action.
            throw new AggregateException(exceptions);
        }
    }
}
