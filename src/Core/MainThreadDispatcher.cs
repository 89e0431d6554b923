using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace BoomboxController.Core;

/// <summary>
/// Brings work from background threads (downloads, decoding) back to the engine's main thread,
/// where all engine objects must be touched.
/// </summary>
public class MainThreadDispatcher : MonoBehaviour
{
    private static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();
    private static CancellationTokenSource _shutdown = new CancellationTokenSource();
    private static MainThreadDispatcher _instance;
    private static volatile int _mainThreadId = -1;

    /// <summary>Raised once per frame on the main thread, after the posted work.</summary>
    public static event Action OnTick;

    /// <summary>Cancelled when the game closes, so background work stops with it.</summary>
    public static CancellationToken ShutdownToken => _shutdown.Token;

    public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == _mainThreadId;

    /// <summary>Creates the dispatcher on its own object that survives scene changes.</summary>
    public static void Create()
    {
        if (_instance != null) return;
        var host = new GameObject("BoomboxController.MainThreadDispatcher");
        DontDestroyOnLoad(host);
        host.AddComponent<MainThreadDispatcher>();
    }

    /// <summary>Runs the action on the main thread during the next frame. Safe from any thread.</summary>
    public static void Post(Action action)
    {
        Pending.Enqueue(action);
    }

    public static Coroutine StartRoutine(IEnumerator routine)
    {
        return _instance.StartCoroutine(routine);
    }

    /// <summary>`await SwitchToMainThread()` continues on the main thread (at once when already there).</summary>
    public static MainThreadAwaitable SwitchToMainThread()
    {
        return default;
    }

    private void Awake()
    {
        _instance = this;
        _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        // A new game session after an earlier one closed needs a token that is not cancelled yet.
        if (_shutdown.IsCancellationRequested) _shutdown = new CancellationTokenSource();
    }

    private void Update()
    {
        // Refreshed every frame: the main thread is whichever thread runs the frames.
        _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        // Only what was queued before this frame runs, so work that posts more work cannot keep
        // the frame from ending.
        for (int n = Pending.Count; n > 0 && Pending.TryDequeue(out Action action); n--)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ModLog.Error("Main-thread work failed", ex);
            }
        }

        try
        {
            OnTick?.Invoke();
        }
        catch (Exception ex)
        {
            ModLog.Error("Tick handler failed", ex);
        }
    }

    private void OnApplicationQuit()
    {
        _shutdown.Cancel();
    }

    private void OnDestroy()
    {
        if (!ReferenceEquals(_instance, this)) return;
        _instance = null;
        _shutdown.Cancel();
    }

    public readonly struct MainThreadAwaitable : INotifyCompletion
    {
        public MainThreadAwaitable GetAwaiter() => this;

        public bool IsCompleted => IsMainThread;

        public void OnCompleted(Action continuation) => Post(continuation);

        public void GetResult()
        {
        }
    }
}
