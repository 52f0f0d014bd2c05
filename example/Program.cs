// The start. NinjaTrader loads the AddOn and WPF does not run here, so this does the host's part and
// no more: ticks from a CSV file (yyyy-MM-dd HH:mm:ss,price a line) go to one instrument, the first
// ones as history; then the back-to-back pair and the Extreme Energy Monitor start as the dashboard's
// Start does, the remaining ticks come in live, and the monitor's four states are printed.
// Usage: Example.exe TICKS.csv HISTORY_TICKS PERIOD_TYPE PERIOD_VALUE, e.g. ticks.csv 100 Minute 1
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript.EvtaZoInternal;

public static class Program
{
    public static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var ticks = File.ReadLines(args[0]).Where(line => line.Trim() != "").Select(line => line.Split(','))
            .Select(fields => (Time: DateTime.ParseExact(fields[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                               Price: double.Parse(fields[1], CultureInfo.InvariantCulture)))
            .ToList();
        int historyTicks = int.Parse(args[1]);
        var period = new BarsPeriod { BarsPeriodType = (BarsPeriodType)Enum.Parse(typeof(BarsPeriodType), args[2]), Value = int.Parse(args[3]) };

        Instrument instrument = Instrument.GetInstrument(Path.GetFileNameWithoutExtension(args[0]));
        foreach (var tick in ticks.Take(historyTicks))
            instrument.AddTick(tick.Time, tick.Price);

        var engines = new[] { new HFT2TradingEngine("LONG", true, 1, Console.WriteLine), new HFT2TradingEngine("SHORT", false, 1, Console.WriteLine) };
        foreach (HFT2TradingEngine engine in engines)
            engine.Start(instrument, Account.All[0], period);
        var monitor = new ExtremeEnergyMonitorHFT();
        monitor.Start(instrument);
        for (int slot = 0; slot < 4; slot++)
            monitor.SetSlot(slot, period.BarsPeriodType, period.Value * (slot + 1));

        foreach (var tick in ticks.Skip(historyTicks))
            instrument.AddTick(tick.Time, tick.Price);

        for (int slot = 0; slot < 4; slot++)
            Console.WriteLine($"Extreme Energy {period.Value * (slot + 1)} {period.BarsPeriodType}: state {monitor.States[slot]}");
        foreach (HFT2TradingEngine engine in engines)
            engine.Stop();
        monitor.Stop();
    }
}
