// Stand-in for NinjaTrader 8, the host program that loads the AddOn; it is not NinjaTrader.
// NinjaTrader.Data: bars of a period built from the ticks that the instrument was handed.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Second, Minute, Day }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class BarsUpdateEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Sessions are not modelled: every tick counts.
    /// </summary>
    public class TradingHours
    {
    }

    public class BarsRequest : IDisposable
    {
        private readonly Instrument instrument;
        private readonly int barsBack;
        private bool disposed;

        public BarsRequest(Instrument instrument, int barsBack)
        {
            this.instrument = instrument;
            this.barsBack = barsBack;
        }

        public BarsPeriod BarsPeriod { get; set; }
        public TradingHours TradingHours { get; set; }
        public Bars Bars { get; private set; }
        public event EventHandler<BarsUpdateEventArgs> Update;

        /// <summary>
        /// When the instrument answers: builds the bars from the ticks handed so far and keeps the last
        /// barsBack of them (the last one is the forming bar), answers, and stays live until disposed:
        /// each later tick updates the bars.
        /// </summary>
        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            instrument.Answer(() =>
            {
                Bars = new Bars(BarsPeriod);
                foreach (var tick in instrument.Ticks)
                    Bars.Add(tick.Time, tick.Price);
                Bars.KeepLast(barsBack);
                if (!disposed)
                    instrument.AddLiveRequest(this);
                callback(this, ErrorCode.NoError, "");
            });
        }

        public void Dispose()
        {
            disposed = true;
            instrument.RemoveLiveRequest(this);
        }

        internal void AddTick(DateTime time, double price)
        {
            Bars.Add(time, price);
            Update?.Invoke(this, new BarsUpdateEventArgs());
        }
    }

    public class Bars
    {
        private class Bar
        {
            public DateTime Time;
            public double Open, High, Low, Close;
            public int Ticks;
        }

        private readonly BarsPeriod period;
        private readonly List<Bar> bars = new List<Bar>();

        internal Bars(BarsPeriod period)
        {
            this.period = period;
        }

        public int Count { get { return bars.Count; } }
        public DateTime GetTime(int index) { return bars[index].Time; }
        public double GetOpen(int index) { return bars[index].Open; }
        public double GetHigh(int index) { return bars[index].High; }
        public double GetLow(int index) { return bars[index].Low; }
        public double GetClose(int index) { return bars[index].Close; }

        /// <summary>
        /// A tick bar holds Value ticks and takes the time of its last tick. A time-based bar is
        /// stamped with the end of its period, counted from midnight; a tick past it opens a new bar.
        /// </summary>
        internal void Add(DateTime time, double price)
        {
            DateTime stamp = period.BarsPeriodType == BarsPeriodType.Tick ? time : EndOfPeriod(time);
            Bar bar = bars.Count > 0 ? bars[bars.Count - 1] : null;
            bool opensBar = bar == null || (period.BarsPeriodType == BarsPeriodType.Tick ? bar.Ticks >= period.Value : stamp != bar.Time);
            if (opensBar)
            {
                bar = new Bar { Open = price, High = price, Low = price };
                bars.Add(bar);
            }
            bar.Time = stamp;
            bar.High = Math.Max(bar.High, price);
            bar.Low = Math.Min(bar.Low, price);
            bar.Close = price;
            bar.Ticks++;
        }

        internal void KeepLast(int count)
        {
            bars.RemoveRange(0, Math.Max(0, bars.Count - count));
        }

        private DateTime EndOfPeriod(DateTime time)
        {
            TimeSpan length = period.BarsPeriodType == BarsPeriodType.Day ? TimeSpan.FromDays(1)
                : period.BarsPeriodType == BarsPeriodType.Minute ? TimeSpan.FromMinutes(period.Value)
                : TimeSpan.FromSeconds(period.Value);
            return time.Date + TimeSpan.FromTicks((time.TimeOfDay.Ticks / length.Ticks + 1) * length.Ticks);
        }
    }
}
