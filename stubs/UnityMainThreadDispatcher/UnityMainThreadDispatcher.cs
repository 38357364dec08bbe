// Stand-in for UnityMainThreadDispatcher (a community Unity script; not served by any registry):
// actions queued from any thread run on the engine's main thread, in this component's Update, in
// the order they were queued. Instance() gives the existing dispatcher or makes one; since objects
// are made on the main thread only, the host makes it there first (in Unity a scene object holds it).
using System;
using System.Collections.Generic;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour {
    private static readonly Queue<Action> executionQueue = new Queue<Action>();
    private static readonly object instanceLock = new object();
    private static UnityMainThreadDispatcher instance;

    public static UnityMainThreadDispatcher Instance() {
        lock (instanceLock) {
            if (instance == null) {
                var holder = new GameObject(nameof(UnityMainThreadDispatcher));
                instance = holder.AddComponent<UnityMainThreadDispatcher>();
                DontDestroyOnLoad(holder);
            }
            return instance;
        }
    }

    public void Enqueue(Action action) {
        lock (executionQueue) {
            executionQueue.Enqueue(action);
        }
    }

    private void Awake() {
        lock (instanceLock) {
            if (instance == null) {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
        }
    }

    // Runs the actions queued before this frame; those they queue run next frame. An action that
    // throws leaves the ones after it queued for the next frame.
    private void Update() {
        int count;
        lock (executionQueue) {
            count = executionQueue.Count;
        }
        for (int i = 0; i < count; i++) {
            Action action;
            lock (executionQueue) {
                action = executionQueue.Dequeue();
            }
            action();
        }
    }

    private void OnDestroy() {
        lock (instanceLock) {
            if (instance == this) {
                instance = null;
            }
        }
    }
}
