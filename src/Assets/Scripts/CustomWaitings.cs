/*
 * Provides two awaitable markers for switching threads. Awaiting WaitForBackgroundThread resumes
 * away from the captured context, and awaiting WaitForUpdate resumes on the Unity main thread.
 */
using Numba.Awaiting.Engine;
using Numba.Awaiting.Extensions;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public class WaitForBackgroundThread
{
    public ConfiguredTaskAwaitable.ConfiguredTaskAwaiter GetAwaiter()
    {
        // An empty started task with ConfigureAwait(false) makes the continuation run off the
        // captured context, usually on a pool thread. If the task has already finished, the
        // continuation runs synchronously on the current thread.
        var emptyTask = new Task(() => { });
        emptyTask.Start();
        return emptyTask.ConfigureAwait(false).GetAwaiter();
    }
}

public class WaitForUpdate
{
    public ManualAwaiter GetAwaiter()
    {
        var awaiter = new ManualAwaiter();

        // On the main thread it waits one frame through a coroutine; from any other thread it
        // posts to the Unity context, which runs the continuation on the main thread.
        if (ContextHelper.IsMainThread)
        {
            RoutineHelper.Instance.StartCoroutine(WaitOneFrameAndRunContinuationRoutine(awaiter));
        }
        else
        {
            ContextHelper.UnitySynchronizationContext.Post((state) => awaiter.RunContinuation(), null);
        }

        return awaiter;
    }

    private IEnumerator WaitOneFrameAndRunContinuationRoutine(ManualAwaiter awaiter)
    {
        yield return null;
        awaiter.RunContinuation();
    }
}
