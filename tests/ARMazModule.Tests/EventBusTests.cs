/*
 * Exercises the module event manager reached through AMP after engine init. Observers register
 * under an id, SendEvent reaches every observer and SendEventTo reaches one id. Delivery happens
 * later on the main thread, so each test pumps until its observers have events. Ids are
 * unregistered in finally because the bus outlives each test.
 */
using System;
using System.Collections.Generic;
using lanralia.pelletor.module;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class EventBusTests
{
    static IEventManager Bus()
    {
        // Init runs for each test, and the bus is taken from AMP afterwards.
        MainThread.Install();
        ModuleEngine.Init(new ModuleResourcesLoaderDefault());
        return AMP.EventManager;
    }

    static void Settle(Func<bool> done)
    {
        MainThread.PumpUntil(done, 3000);
        // Extra pumping after the condition lets any wrongly delivered event arrive before the
        // asserts.
        MainThread.PumpFor(50);
    }

    [Fact]
    public void BroadcastReachesEveryObserverTargetedOnlyItsOwnUnknownIdIsDropped()
    {
        var bus = Bus();
        var a = new List<EventBase>();
        var b = new List<EventBase>();
        Assert.True(bus.RegisterObserver("bus-a", a.Add));
        Assert.True(bus.RegisterObserver("bus-b", b.Add));
        try
        {
            var all = new CustomEvent { Ident = "all" };
            var toB = new CustomEvent { Ident = "toB" };
            bus.SendEvent(all);
            bus.SendEventTo("bus-b", toB);
            // An id with no observer gets nothing and raises nothing.
            bus.SendEventTo("bus-nobody", new CustomEvent());
            Assert.Empty(a); // queued, delivered a frame later on the main thread
            // b needs two events, the broadcast and its own targeted one; a must hold only the
            // broadcast.
            Settle(() => b.Count >= 2);
            Assert.Equal(new EventBase[] { all }, a);
            Assert.Equal(new EventBase[] { all, toB }, b);
        }
        finally
        {
            bus.UnRegisterObserver("bus-a");
            bus.UnRegisterObserver("bus-b");
        }
    }

    [Fact]
    public void SecondObserverForOneIdIsRefusedAndAThrowingObserverStopsNoOther()
    {
        var bus = Bus();
        var first = new List<EventBase>();
        var second = new List<EventBase>();
        var errors = new List<string>();
        Action<LogType, string> log = (type, msg) => { if (type == LogType.Error) errors.Add(msg); };
        Assert.True(bus.RegisterObserver("bus-bad", e => throw new InvalidOperationException("boom")));
        Assert.True(bus.RegisterObserver("bus-one", first.Add));
        // A second registration under a taken id returns false, as does one with an empty id, and
        // neither receives events.
        Assert.False(bus.RegisterObserver("bus-one", second.Add));
        Assert.False(bus.RegisterObserver("", second.Add));
        LogCapture.Logged += log;
        try
        {
            bus.SendEvent(new CustomEvent());
            // The throwing observer was registered earlier, yet first still gets the event and the
            // exception message is logged as an error.
            Settle(() => first.Count >= 1);
            Assert.Single(first);
            Assert.Empty(second);
            Assert.Contains(errors, m => m.Contains("boom"));
        }
        finally
        {
            LogCapture.Logged -= log;
            bus.UnRegisterObserver("bus-bad");
            bus.UnRegisterObserver("bus-one");
        }
    }

    [Fact]
    public void NfcEventWithoutDataStillPrints() =>
        Assert.Equal("NfcEvent type:tag data:", new NfcEvent { type = "tag" }.ToString());
}
