/*
 * Decides when a long async load should yield by comparing a stopwatch against a per-frame time
 * budget. BreakPoint awaits Task.Yield once the budget is spent and then restarts the stopwatch,
 * so elapsed time is measured from the last yield or budget change.
 */
using System.Threading.Tasks;
using GLTFast;
using System.Diagnostics;
using UnityEngine;

public class GenericDeferAgent : IDeferAgent
{
    Stopwatch stopwatch;
    float frameBudget = 0.5f; // Fraction of target framerate
    float timeBudget = 1f / 60;

    public GenericDeferAgent(float frameBudgetFraction = 0.5f, int targetFramerate = 30)
    {
        stopwatch = Stopwatch.StartNew();
        SetFrameBudget(frameBudgetFraction, targetFramerate);
    }

    /// <summary>
    /// Sets variables for Time- and FrameBudget
    /// </summary>
    /// <param name="newFrameBudget">Fraction of framerate. E.g. 0.25 is a quarter of targeted framerate</param>
    public void SetFrameBudget(float newFrameBudget, int targetFramerate = 30)
    {
        frameBudget = Mathf.Clamp(newFrameBudget, 0.01f, 5f);
        // Seconds allowed before deferring: with the defaults 0.5 and 30 this is 0.5 / 30 ≈ 0.0167
        // s, and the clamp keeps the fraction between 0.01 and 5.
        timeBudget = frameBudget / targetFramerate;
        ResetLastTime();
    }

    public void ResetLastTime()
    {
        stopwatch.Restart();
    }

    bool FitsInCurrentFrame(float duration)
    {
        var frameTime = (float)stopwatch.Elapsed.TotalSeconds;
        // ShouldDefer() passes 0, so it turns true as soon as elapsed time exceeds timeBudget.
        return duration <= timeBudget - frameTime;
    }

    public bool ShouldDefer()
    {
        return !FitsInCurrentFrame(0);
    }

    public bool ShouldDefer(float duration)
    {
        return !FitsInCurrentFrame(duration);
    }

    public async Task BreakPoint()
    {
        if (ShouldDefer())
        {
            await Task.Yield();
            ResetLastTime();
        }
    }

    public async Task BreakPoint(float duration)
    {
        if (ShouldDefer(duration))
        {
            await Task.Yield();
            ResetLastTime();
        }
    }
}
