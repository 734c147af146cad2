using System.Threading;
using System.Threading.Tasks;

namespace NormeVan
{
    public static class AsyncExtension<T>
    {
        /// <summary>
        /// The task's result, or OperationCanceledException as soon as the token is cancelled.
        /// </summary>
        public static Task<T> FreeMainWhileAwait(Task<T> task, CancellationToken token)
        {
            return task.WaitAsync(token);
        }
    }
}
