using System;
using System.Threading;

namespace Forward.Toolkit.Async
{
    /// <summary>
    /// An <see cref="IAsyncResult"/> for a function run on the thread pool, for Begin/End pairs.
    /// </summary>
    public class AsyncResult<T> : IAsyncResult
    {
        private readonly ManualResetEvent _completed = new ManualResetEvent(false);
        private T _result;
        private Exception _error;

        private AsyncResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _completed;

        public bool CompletedSynchronously => false;

        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Waits for the function and returns its result, or throws what it threw.
        /// </summary>
        public T Result
        {
            get
            {
                _completed.WaitOne();
                if (_error != null)
                {
                    throw _error;
                }

                return _result;
            }
        }

        /// <summary>
        /// Runs <paramref name="func"/> on the thread pool, completes the result, then calls <paramref name="callback"/>.
        /// </summary>
        public static AsyncResult<T> RunAsyncTask(Func<T> func, object state, AsyncCallback callback)
        {
            var asyncResult = new AsyncResult<T>(state);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    asyncResult._result = func();
                }
                catch (Exception ex)
                {
                    asyncResult._error = ex;
                }

                asyncResult.IsCompleted = true;
                asyncResult._completed.Set();
                callback?.Invoke(asyncResult);
            });
            return asyncResult;
        }
    }
}
