// Replacement for the Numba.Awaiting package, which no registry serves, written from its callers in this project:
// awaiters that resume on Unity's main thread, through a RoutineHelper coroutine there, or through the main
// thread's context when they are asked for on another thread.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using Numba.Awaiting.Extensions;
using UnityEngine;

namespace Numba.Awaiting.Engine
{
    public class ManualAwaiter : INotifyCompletion
    {
        private readonly object _lock = new object();
        private Action _continuation;

        public bool IsCompleted { get; private set; }

        public void OnCompleted(Action continuation)
        {
            lock (_lock)
            {
                if (!IsCompleted)
                {
                    _continuation = continuation;
                    return;
                }
            }
            continuation();
        }

        public void RunContinuation()
        {
            Action continuation;
            lock (_lock)
            {
                IsCompleted = true;
                continuation = _continuation;
                _continuation = null;
            }
            continuation?.Invoke();
        }

        public void GetResult() { }
    }

    public class ManualAwaiter<T> : ManualAwaiter
    {
        private T _result;

        public void RunContinuation(T result)
        {
            _result = result;
            RunContinuation();
        }

        public new T GetResult() => _result;
    }

    public class RoutineHelper : MonoBehaviour
    {
        private static RoutineHelper _instance;

        public static RoutineHelper Instance => _instance ??= new GameObject(nameof(RoutineHelper)).AddComponent<RoutineHelper>();
    }

    public static class ExtensionsHelper
    {
        public static ManualAwaiter GetAwaiterForInstuction(object instruction)
        {
            ManualAwaiter awaiter = new ManualAwaiter();
            StartOnMainThread(WaitRoutine(instruction, awaiter.RunContinuation));
            return awaiter;
        }

        public static ManualAwaiter GetAwaiterForEnumerator(IEnumerator enumerator) => GetAwaiterForInstuction(enumerator);

        public static ManualAwaiter<T> GetAwaiterWithResultForInstuction<T>(T instruction) where T : YieldInstruction
        {
            ManualAwaiter<T> awaiter = new ManualAwaiter<T>();
            StartOnMainThread(WaitRoutine(instruction, () => awaiter.RunContinuation(instruction)));
            return awaiter;
        }

        private static IEnumerator WaitRoutine(object instruction, Action onDone)
        {
            yield return instruction;
            onDone();
        }

        private static void StartOnMainThread(IEnumerator routine)
        {
            if (ContextHelper.IsMainThread)
            {
                RoutineHelper.Instance.StartCoroutine(routine);
            }
            else
            {
                ContextHelper.UnitySynchronizationContext.Post(state => RoutineHelper.Instance.StartCoroutine(routine), null);
            }
        }
    }
}

namespace Numba.Awaiting.Extensions
{
    public static class ContextHelper
    {
        public static SynchronizationContext UnitySynchronizationContext => PlayerLoop.Context;
        public static bool IsMainThread => Thread.CurrentThread == PlayerLoop.MainThread;
    }
}
