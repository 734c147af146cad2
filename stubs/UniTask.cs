// Stand-in for UniTask (Cysharp.Threading.Tasks), which no registry serves for plain .NET: UniTask and
// UniTask<T> over Task, and the awaits on Unity's async operations that the scripts use.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        readonly Task task;

        UniTask(Task task)
        {
            this.task = task;
        }

        public TaskAwaiter GetAwaiter() => task.GetAwaiter();

        public static UniTask WaitUntil(Func<bool> predicate) => new UniTask(Poll(predicate));

        static async Task Poll(Func<bool> predicate)
        {
            // Checks the predicate about every millisecond on the thread pool, whereas UniTask
            // checks it once a frame on Unity's player loop.
            while (!predicate())
                await Task.Delay(1);
        }

        public static YieldAwaitable Yield() => Task.Yield();
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task;

        public UniTask(Task<T> task)
        {
            this.task = task;
        }

        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }

    public struct UniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> builder;

        public static UniTaskMethodBuilder<T> Create() => new UniTaskMethodBuilder<T> { builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => builder.SetResult(result);
        public void SetException(Exception exception) => builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public static class UnityAsyncExtensions
    {
        /// <summary>
        /// Awaiting a web request through this never throws on a failed result, unlike UniTask,
        /// which throws UnityWebRequestException.
        /// </summary>
        public static TaskAwaiter GetAwaiter(this AsyncOperation operation) => operation.task.GetAwaiter();

        public static async UniTask<UnityWebRequest> WithCancellation(this UnityWebRequestAsyncOperation operation, CancellationToken token)
        {
            await operation.task.WaitAsync(token);
            return operation.webRequest;
        }

        public static async UniTask<UnityEngine.Object> ToUniTask(this AssetBundleRequest operation)
        {
            await operation.task;
            return operation.asset;
        }
    }
}
