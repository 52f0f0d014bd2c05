// Stand-in for NinjaTrader 8, the host program that loads the AddOn; it is not NinjaTrader.
// NinjaTrader.Cbi: instruments fed by the host's data connection, and the one simulated account.
using System;
using System.Collections.Generic;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum MarketPosition { Flat, Long, Short }

    public enum MarketDataType { Last }

    public enum ErrorCode { NoError }

    public class MarketDataEventArgs : EventArgs
    {
        internal MarketDataEventArgs(MarketDataType marketDataType, double price)
        {
            MarketDataType = marketDataType;
            Price = price;
        }

        public MarketDataType MarketDataType { get; private set; }
        public double Price { get; private set; }
    }

    public class MasterInstrument
    {
        public TradingHours TradingHours { get; } = new TradingHours();
    }

    public class Instrument
    {
        private static readonly Dictionary<string, Instrument> instruments = new Dictionary<string, Instrument>();
        private readonly List<BarsRequest> liveRequests = new List<BarsRequest>();
        private readonly List<Action> heldAnswers = new List<Action>();

        internal List<(DateTime Time, double Price)> Ticks { get; } = new List<(DateTime Time, double Price)>();

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; } = new MasterInstrument();
        public event EventHandler<MarketDataEventArgs> MarketDataUpdate;

        /// <summary>
        /// The host answers a request once its history has loaded, which may be later than the call.
        /// While this is true, requests wait for AnswerRequests; else each is answered at once.
        /// </summary>
        public bool HoldsRequests { get; set; }

        /// <summary>
        /// One instrument per name; null for an empty name.
        /// </summary>
        public static Instrument GetInstrument(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            lock (instruments)
            {
                Instrument instrument;
                if (!instruments.TryGetValue(name, out instrument))
                    instruments[name] = instrument = new Instrument { FullName = name };
                return instrument;
            }
        }

        /// <summary>
        /// The host's data connection hands each trade tick here, in time order. The tick joins the
        /// history, updates the bars of every live request and raises its Update, then MarketDataUpdate.
        /// </summary>
        public void AddTick(DateTime time, double price)
        {
            Ticks.Add((time, price));
            foreach (BarsRequest request in liveRequests.ToArray())
                request.AddTick(time, price);
            MarketDataUpdate?.Invoke(this, new MarketDataEventArgs(MarketDataType.Last, price));
        }

        public void AnswerRequests()
        {
            foreach (Action answer in heldAnswers.ToArray())
                answer();
            heldAnswers.Clear();
        }

        internal void Answer(Action answer)
        {
            if (HoldsRequests)
                heldAnswers.Add(answer);
            else
                answer();
        }

        internal void AddLiveRequest(BarsRequest request)
        {
            liveRequests.Add(request);
        }

        internal void RemoveLiveRequest(BarsRequest request)
        {
            liveRequests.Remove(request);
        }
    }

    public class Account
    {
        public static readonly Account[] All = { new Account { Name = "Sim101" } };

        public string Name { get; private set; }
    }
}
