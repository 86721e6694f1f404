/*
 * Wraps System.Timers.Timer, whose Elapsed handler runs on a thread pool thread. The constructors
 * create the timer without starting it. StartTimer begins ticking, and with the default auto-reset
 * the handler repeats every interval milliseconds. DestroyTimer disposes the timer and sets it to
 * null, after which the other methods would throw. The finalizer calls DestroyTimer as well.
 */
using System.Timers;

/// <summary>
/// 通用的定时器
/// </summary>
public class UniversalTimer
{
    private Timer timer;

    public UniversalTimer(ElapsedEventHandler elapsedEventHandler, double interval)
    {
        SetTimer(elapsedEventHandler, interval, true);
    }
    public UniversalTimer(ElapsedEventHandler elapsedEventHandler, double interval, bool autoReset)
    {
        SetTimer(elapsedEventHandler, interval, autoReset);
    }
    ~UniversalTimer()
    {
        DestroyTimer();
    }
    private void SetTimer(ElapsedEventHandler elapsedEventHandler, double interval, bool autoReset)
    {
        timer = new Timer(interval);
        timer.Elapsed += elapsedEventHandler;
        timer.AutoReset = autoReset;
    }

    /// <summary>
    /// 设置是否循环
    /// </summary>
    /// <param name="isLoop"></param>
    public void SetLoop(bool isLoop)
    {
        timer.AutoReset = isLoop;
    }
    /// <summary>
    /// 开始计时
    /// </summary>
    public void StartTimer()
    {
        timer.Enabled = true;
        timer.Start();
    }
    /// <summary>
    /// 停止定时器
    /// </summary>
    public void StopTimer()
    {
        timer.Stop();
    }
    /// <summary>
    /// 重置定时器
    /// </summary>
    public void ResetTimer()
    {
        timer.Stop();
        // Stopping and then starting restarts the countdown from the full interval.
        timer.Start();
    }
    /// <summary>
    /// 设置定时器间隔
    /// </summary>
    public void SetTimerInterval(double interval)
    {
        timer.Stop();
        timer.Interval = interval;
        // Changing the interval also starts the timer, even if it was stopped before.
        timer.Start();
    }
    /// <summary>
    /// 销毁定时器
    /// </summary>
    public void DestroyTimer()
    {
        if (timer != null)
        {
            timer.Dispose();
            timer.Close();
            timer = null;
        }
    }
}
