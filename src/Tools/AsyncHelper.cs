/*
 * Runs an asynchronous delegate to completion from synchronous code, blocking the caller until the
 * task the delegate returns has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuataDor.Tools
{
    static class AsyncHelper
    {
        private static readonly TaskFactory _myTaskFactory = new
          TaskFactory(CancellationToken.None, TaskCreationOptions.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            // StartNew yields a task of a task; Unwrap exposes the inner one, and GetResult
            // rethrows its exception unwrapped rather than as an AggregateException.
            return _myTaskFactory
              .StartNew(func)
              .Unwrap()
              .GetAwaiter()
              .GetResult();
        }
        public static void RunSync(Func<Task> func)
        {
            _myTaskFactory
              .StartNew(func)
              .Unwrap()
              .GetAwaiter()
              .GetResult();
        }
    }
}
