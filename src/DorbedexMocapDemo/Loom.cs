/*
 * Hands work from other threads over to the main thread: AddEventOnMainThread enqueues actions,
 * and each Update runs them in arrival order, logging any exception so that later actions still
 * run.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

/// <summary>
/// 主线程调度:其他线程的事件排队,在主线程的Update中依次执行
/// </summary>
public class Loom : MonoBehaviour
{
    public static Loom Instance;

    //待执行事件队列
    private ConcurrentQueue<Action> eventQueue = new ConcurrentQueue<Action>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// 添加事件,在主线程执行(任意线程可调用)
    /// </summary>
    public void AddEventOnMainThread(Action action)
    {
        eventQueue.Enqueue(action);
    }

    private void Update()
    {
        while (eventQueue.TryDequeue(out Action action))
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogError("主线程事件执行失败:" + ex);
            }
        }
    }
}
