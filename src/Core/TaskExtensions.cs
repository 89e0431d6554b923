using System.Threading;
using System.Threading.Tasks;

namespace BoomboxController.Core;

public static class TaskExtensions
{
    /// <summary>Fire and forget, but a fault is logged instead of vanishing with the task.</summary>
    public static void Forget(this Task task, string what)
    {
        task.ContinueWith(t => ModLog.Error("Background task failed (" + what + ")", t.Exception.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Stops waiting when the token fires (OperationCanceledException for this waiter only); the
    /// task itself keeps running for whoever else shares it.
    /// </summary>
    public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
    {
        return task.WaitAsync(cancellationToken);
    }
}
