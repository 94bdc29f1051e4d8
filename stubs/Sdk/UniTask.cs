// Stand-in for the async library's Cysharp.Threading.Tasks namespace: UniTask, UniTask<T>,
// UniTaskCompletionSource<T>, UniTask.SwitchToMainThread and the await of
// UnityWebRequest.SendWebRequest(), built on plain Task and async/await underneath.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        private readonly Task task;

        private UniTask(Task task)
        {
            this.task = task;
        }

        /// <summary>
        /// Continues at once: the stand-in's awaits are Task awaits, which come back through the
        /// caller's SynchronizationContext, so the code is already on the thread it started on.
        /// </summary>
        public static UniTask SwitchToMainThread()
        {
            return new UniTask(Task.CompletedTask);
        }

        public TaskAwaiter GetAwaiter()
        {
            return (task ?? Task.CompletedTask).GetAwaiter();
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> task;

        internal UniTask(Task<T> task)
        {
            this.task = task;
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return (task ?? Task.FromResult(default(T))).GetAwaiter();
        }
    }

    /// <summary>
    /// Lets a method be declared `async UniTask&lt;T&gt;`; it hands every step to the Task builder.
    /// </summary>
    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> inner;

        public static AsyncUniTaskMethodBuilder<T> Create()
        {
            return new AsyncUniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        }

        public UniTask<T> Task
        {
            get { return new UniTask<T>(inner.Task); }
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            inner.Start(ref stateMachine);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            inner.SetStateMachine(stateMachine);
        }

        public void SetResult(T result)
        {
            inner.SetResult(result);
        }

        public void SetException(Exception exception)
        {
            inner.SetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
        }
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();

        public UniTask<T> Task
        {
            get { return new UniTask<T>(source.Task); }
        }

        public bool TrySetResult(T result)
        {
            return source.TrySetResult(result);
        }
    }

    /// <summary>
    /// Thrown by awaiting SendWebRequest() when the request failed (refused, unreachable or an
    /// HTTP error status).
    /// </summary>
    public class UnityWebRequestException : Exception
    {
        internal UnityWebRequestException(UnityWebRequest request)
            : base(request.error)
        {
        }
    }

    public static class UnityAsyncExtensions
    {
        public static TaskAwaiter<UnityWebRequest> GetAwaiter(this UnityWebRequestAsyncOperation operation)
        {
            return Complete(operation).GetAwaiter();
        }

        private static async Task<UnityWebRequest> Complete(UnityWebRequestAsyncOperation operation)
        {
            await operation.Sending.ConfigureAwait(false);
            if (operation.Request.result != UnityWebRequest.Result.Success)
            {
                throw new UnityWebRequestException(operation.Request);
            }

            return operation.Request;
        }
    }
}
