/*
 * Makes Unity yield instructions, coroutines and asset bundle requests awaitable through awaiter
 * helpers. It also turns tasks back into coroutines and switches a CanvasGroup between fully
 * visible and interactive and fully hidden.
 */
using Numba.Awaiting.Engine;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

public static class Extensions
{
    public static ManualAwaiter GetAwaiter(this YieldInstruction instruction)
    {
        return ExtensionsHelper.GetAwaiterForInstuction(instruction);
    }

    public static ManualAwaiter GetAwaiter(this CustomYieldInstruction instruction)
    {
        return ExtensionsHelper.GetAwaiterForInstuction(instruction);
    }
    
    public static ManualAwaiter GetAwaiter(this IEnumerator enumerator)
    {
        return ExtensionsHelper.GetAwaiterForEnumerator(enumerator);
    }
    
    public static ManualAwaiter<AssetBundleRequest> GetAwaiter(this AssetBundleRequest request)
    {
        return ExtensionsHelper.GetAwaiterWithResultForInstuction(request);
    }

    /// <summary>
    /// Awaiting inside async void means a faulted task rethrows its exception instead of leaving it
    /// unobserved.
    /// </summary>
    public static async void CatchErrors(this Task task)
    {
        await task;
    }

    public static IEnumerator AsEnumerator(this Task task)
    {
        // Polls once per frame; the enumerator ends when the task completes, faults or is
        // cancelled, and it does not rethrow.
        while (!task.IsCompleted)
        {
            yield return null;
        }
    }

    public static Coroutine AsCoroutine(this Task task)
    {
        return RoutineHelper.Instance.StartCoroutine(task.AsEnumerator());
    }

    public static void SetActive(this CanvasGroup canvasGroup, bool value)
    {
        // Hiding sets alpha to 0 and turns off both interaction and raycasts, while the GameObject
        // itself stays active.
        canvasGroup.alpha = value ? 1f : 0f;
        canvasGroup.interactable = value;
        canvasGroup.blocksRaycasts = value;
    }
}
