using Nito.AsyncEx;
using System;

namespace Jalrivan.Common
{
    /// <summary>
    /// A non-reentrant lock that can be taken both synchronously and asynchronously; disposing
    /// what Lock or LockAsync returns releases it.
    /// </summary>
    public class AsyncLockSlim
    {
        private readonly AsyncLock asyncLock = new AsyncLock();

        public IDisposable Lock() => asyncLock.Lock();

        public AwaitableDisposable<IDisposable> LockAsync() => asyncLock.LockAsync();
    }
}
