using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility
{
  /// <summary>
  /// Utility helper to wrap async-await idiom.
  /// </summary>
  public static class Tasks
  {
    /// <summary>
    /// Cancels an await operation prematurely. We don't care the results, but we need to support cancellation.
    /// </summary>
    public static async Task<T> WaitWithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
    {
      var completionSource = new TaskCompletionSource<Boolean>();
      using (cancellationToken.Register(s => ((TaskCompletionSource<Boolean>)s).TrySetResult(true), completionSource))
      {
        // When the token fires first, the exception is thrown but the task keeps running, and its
        // eventual result or fault is ignored.
        if (task != await Task.WhenAny(task, completionSource.Task))
        {
          throw new OperationCanceledException(cancellationToken);
        }
      }
      // Here the task has already completed, so awaiting it returns its result or rethrows its
      // exception.
      return await task;
    }
  }
}
