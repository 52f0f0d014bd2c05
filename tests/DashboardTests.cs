using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript.EvtaZoInternal;
using Xunit;

public class EngineTests
{
    private static readonly DateTime Open = new DateTime(2026, 3, 2, 10, 0, 30);
    private readonly List<string> log = new List<string>();

    /// <summary>
    /// One tick a minute: bars 0 to 59 close at 100 and 101 in turn, so every 101 prints a blue dot
    /// (VProR 0 to 100) and every 100 a red one, and ATR50 is 1. Bar 59 closes at 101; bar 60 (100,
    /// stamped 11:01) is forming.
    /// </summary>
    private static Instrument History()
    {
        Instrument instrument = Instrument.GetInstrument(Guid.NewGuid().ToString());
        for (int minute = 0; minute <= 60; minute++)
            instrument.AddTick(Open.AddMinutes(minute), 100 + minute % 2);
        return instrument;
    }

    private HFT2TradingEngine Start(Instrument instrument, bool isLong, int startTime = 0, int endTime = 0)
    {
        var engine = new HFT2TradingEngine(isLong ? "LONG" : "SHORT", isLong, 1, log.Add) { StartTime = startTime, EndTime = endTime };
        engine.Start(instrument, Account.All[0], new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 });
        return engine;
    }

    private static void Tick(Instrument instrument, int minute, double price)
    {
        instrument.AddTick(Open.AddMinutes(minute).AddSeconds(15), price);
    }

    [Fact]
    public void LongEngineEntersOnStartupBlueDotAndTheTickStopTakesItFlatOnce()
    {
        Instrument instrument = History();
        HFT2TradingEngine engine = Start(instrument, isLong: true);
        Assert.Equal(MarketPosition.Long, engine.CurrentPosition);
        Assert.Contains(log, line => line.Contains("LONG IMMEDIATE_STARTUP"));
        Assert.Contains(log, line => line.Contains("EntryPrice=101.00"));
        Assert.Contains(log, line => line.Contains("StopPrice=99.00"));

        Tick(instrument, 60, 99.25);
        Assert.Equal(MarketPosition.Long, engine.CurrentPosition);
        Tick(instrument, 60, 99);
        Tick(instrument, 60, 98);
        Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);
        Assert.Single(log, line => line.Contains("reason: ATR_Stop_Tick"));
    }

    [Fact]
    public void ShortEngineEntersOnLiveRedDotAndExitsOnBlueDot()
    {
        Instrument instrument = History();
        HFT2TradingEngine engine = Start(instrument, isLong: false);
        Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);

        Tick(instrument, 61, 101);
        Assert.Equal(MarketPosition.Short, engine.CurrentPosition);
        Assert.Contains(log, line => line.Contains("SHORT NEW_DOT"));
        Tick(instrument, 62, 100);
        Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);
        Assert.Contains(log, line => line.Contains("reason: Signal_BlueDot"));
    }

    [Fact]
    public void OutsideTheTradingWindowDotsFollowButNothingEnters()
    {
        Instrument instrument = History();
        HFT2TradingEngine engine = Start(instrument, isLong: true, startTime: 900, endTime: 1000);
        Assert.Contains(log, line => line.Contains("Time 1101 outside window [900-1000]"));

        Tick(instrument, 61, 101);
        Assert.Equal(-1, engine.LastConfirmedDot);
        Tick(instrument, 62, 100);
        Assert.Equal(1, engine.LastConfirmedDot);
        Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);
        Assert.Contains(log, line => line.Contains("Outside trading time, skipping trade logic"));
    }

    [Fact]
    public void TradingWindowWrapsPastMidnight()
    {
        Assert.Equal(MarketPosition.Long, Start(History(), isLong: true, startTime: 2300, endTime: 1200).CurrentPosition);
        Assert.Equal(MarketPosition.Flat, Start(History(), isLong: true, startTime: 2300, endTime: 300).CurrentPosition);
    }

    [Fact]
    public void FirstTickAfterStartInsideTheFormingBarIsNoNewBar()
    {
        Instrument instrument = History();
        Start(instrument, isLong: false);
        Tick(instrument, 60, 100.25);
        Assert.DoesNotContain(log, line => line.Contains("NEW BAR CLOSED"));

        Tick(instrument, 61, 101);
        Assert.Single(log, line => line.Contains("NEW BAR CLOSED @ 11:01:00"));
    }

    [Fact]
    public void AfterStopTicksAndBarsChangeNothing()
    {
        Instrument instrument = History();
        HFT2TradingEngine engine = Start(instrument, isLong: true);
        engine.Stop();
        int logged = log.Count;

        Tick(instrument, 60, 90);
        Tick(instrument, 61, 101);
        Tick(instrument, 62, 100);
        Assert.False(engine.IsEnabled);
        Assert.Equal(MarketPosition.Long, engine.CurrentPosition);
        Assert.Equal(logged, log.Count);
    }

    [Fact]
    public void StopBeforeTheHostAnswersKeepsTheEngineStopped()
    {
        Instrument instrument = History();
        instrument.HoldsRequests = true;
        HFT2TradingEngine engine = Start(instrument, isLong: true);
        engine.Stop();
        instrument.AnswerRequests();

        Tick(instrument, 61, 101);
        Assert.False(engine.IsEnabled);
        Assert.Equal(MarketPosition.Flat, engine.CurrentPosition);
        Assert.DoesNotContain(log, line => line.Contains("Data subscription active"));
    }
}

public class MonitorAndLicenseTests
{
    [Fact]
    public void MonitorSlotFollowsRisingAndFallingTicksAndStopClearsStates()
    {
        DateTime open = new DateTime(2026, 3, 2, 10, 0, 30);
        Instrument instrument = Instrument.GetInstrument(Guid.NewGuid().ToString());
        for (int minute = 0; minute < 30; minute++)
            instrument.AddTick(open.AddMinutes(minute), 100 + minute);
        var monitor = new ExtremeEnergyMonitorHFT();
        monitor.Start(instrument);
        monitor.SetSlot(0, BarsPeriodType.Minute, 1);
        Assert.Equal(new[] { 1, 0, 0, 0 }, monitor.States);

        for (int minute = 30; minute < 60; minute++)
            instrument.AddTick(open.AddMinutes(minute), 130 - 2 * (minute - 30));
        Assert.Equal(-1, monitor.States[0]);

        monitor.Stop();
        monitor.SetSlot(0, BarsPeriodType.Minute, 1);
        instrument.AddTick(open.AddMinutes(60), 70);
        Assert.Equal(new[] { 0, 0, 0, 0 }, monitor.States);
    }

    [Fact]
    public void LicenseIsRefusedWhenTheServerCannotBeReached()
    {
        string message;
        Assert.False(LicenseValidatorHFT.Validate("NO-KEY", out message));
        Assert.StartsWith("Could not connect to license server", message);
        Assert.False(LicenseValidatorHFT.IsValidated);
    }
}
