#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using System.Collections.Generic;
using System.Xml.Linq;
using NinjaTrader.Core;
#endregion

//This namespace holds Add ons in this folder and is required. Do not change it.
namespace NinjaTrader.Gui.NinjaScript.EvtaZoInternal
{
    /// <summary>
    /// EVTAZO Dashboard HFT Internal - Standalone AddOn that adds a Control Center menu item opening the dashboard window
    /// </summary>
	#region EVTAZO_Dashboard_HFT_Internal Class
	public class EVTAZO_Dashboard_HFT_Internal : NinjaTrader.NinjaScript.AddOnBase
	{
		private NTMenuItem addOnFrameworkMenuItem;
		private NTMenuItem existingMenuItemInControlCenter;
		
		//This method is called before the UI is shown and is used for various setup tasks, including setting the name of the AddOnBase instance.
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description = "EVTAZO Dashboard HFT Internal";
				Name = "EVTAZO Dashboard HFT Internal";
			}
		}
		
		//This method is called after a new window has been created and added to the UserControlCollection.
		protected override void OnWindowCreated(Window window)
		{
			//Only attach our main menu if window is the new Control Center instance
			ControlCenter controlCenter = window as ControlCenter;
            if (controlCenter == null)
            {
                return;
            }

            //When the window has been created, we find the existing main menu items.
            existingMenuItemInControlCenter = controlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
			
			//We stop now if for any reason we can't find the existing menu item in Control Center.
			if (existingMenuItemInControlCenter == null)
				return;

			addOnFrameworkMenuItem = new NTMenuItem() { Header = "EVTAZO Dashboard HFT v1.8 Internal", Style = Application.Current.TryFindResource("MainMenuItem") as Style };
			existingMenuItemInControlCenter.Items.Add(addOnFrameworkMenuItem);
			// Menu item styles: https://ninjatrader.com/support/help/index.html?html/Control_Center/windows_colors_and_fonts.htm
			addOnFrameworkMenuItem.Click += OnMenuItemClick;
		}
		
		//This method is called after a window has been removed from the UserControlCollection
		protected override void OnWindowDestroyed(Window window)
		{
			// We check whether the added menu item exists and if we are destroying the Control Center window
			if (addOnFrameworkMenuItem != null && window is ControlCenter)
			{
				// In NT8, the Control Center window isn't closed until NinjaTrader closes. However, it is hidden instead.
				// Because of that, if you close and re-open the Control Center window, OnWindowCreated will be called again,
				// since it technically creates the Control Center window again.
				// So we need to remove our addon's menu before the old Control Center window becomes hidden, to prevent duplicate menu items
				// To do this, we need to keep track of whether a reference to the Control Center window was saved from OnWindowCreated.
				if (existingMenuItemInControlCenter != null && existingMenuItemInControlCenter.Items.Contains(addOnFrameworkMenuItem))
					existingMenuItemInControlCenter.Items.Remove(addOnFrameworkMenuItem);

				// Unsubscribe the event handler if one was set
				addOnFrameworkMenuItem.Click -= OnMenuItemClick;
				
				//Nulling addOnFrameworkMenuItem also serves as an indicator for the add-on framework that menu item could be re-created
				addOnFrameworkMenuItem = null;
			}
		}

		private void OnMenuItemClick(object sender, RoutedEventArgs e)
		{
			// The window is built on a dispatcher thread, not the Control Center's click handler
			// thread.
			Globals.RandomDispatcher.BeginInvoke(new Action(() =>
			{
				EvtaZoHFT2InternalWindow window = new EvtaZoHFT2InternalWindow();
				window.Show();
			}));
		}
	}
	#endregion

	#region Tab Factory
	/// <summary>
	/// Small factory that tells NinjaTrader how to create a new
	/// parent window and a UserControl (tab page) when a tab is
	/// dragged out of the tab control.
	/// </summary>
	public class EvtaZoHFT2InternalWindowFactory : INTTabFactory
	{
		public NTWindow CreateParentWindow()
		{
			// Called by the framework when it needs a new parent window.
			return new EvtaZoHFT2InternalWindow();
		}

		public NTTabPage CreateTabPage(string typeName, bool isNewWindow)
		{
			// Called when a new tab page is needed, e.g. when a tab is dragged to create a new window.
			return new EvtaZoHFT2InternalTab();
		}
	}
	#endregion

    #region Window
    public class EvtaZoHFT2InternalWindow : NTWindow, IWorkspacePersistence
    {
        /// <summary>
        /// Each window has a workspace name and saved element of its own.
        /// </summary>
        private string WSName = "";
        private XElement WSElement = null;
        public WorkspaceOptions WorkspaceOptions { get; set; }
        
        public EvtaZoHFT2InternalWindow()
        {
            // Window properties
            Caption = "EVTAZO Dashboard HFT v1.8 Internal";
            Width = 600;
            Height = 760;
            WindowState = WindowState.Normal;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResize;

            // Create the tab control, this is what renders individual tab pages
            TabControl mainTabControl = new TabControl();
            TabControlManager.SetIsMovable(mainTabControl, true);
            // Set which factory is used to create new tabs and parent windows when a tab is dragged outside of the tab control
            TabControlManager.SetFactory(mainTabControl, new EvtaZoHFT2InternalWindowFactory());

            Content = mainTabControl;

            // Create the first tab and add it to the tab control
            mainTabControl.AddNTTabPage(new EvtaZoHFT2InternalTab());
            
            // Restore from workspace on load
            Loaded += (o, e) =>
            {
                if (WorkspaceOptions == null)
                {
                    // Name is made once per window, so each window registers under its own
                    // workspace entry.
                    if (WSName == "")
                        WSName = "TOPHFT2I-" + Guid.NewGuid().ToString("N");
                    WorkspaceOptions = new WorkspaceOptions(WSName, this);
                }
                if (MainTabControl != null && WSElement != null)
                    MainTabControl.RestoreFromXElement(WSElement);
            };
            
            // Save workspace on unload
            Unloaded += (o, e) =>
            {
                if (MainTabControl != null && WSElement != null)
                    MainTabControl.SaveToXElement(WSElement);
            };
        }

        // This gets called by the workspace persistence system to save and restore the state of the parent window
        public void Restore(XDocument document, XElement element)
        {
            if (MainTabControl != null)
            {
                MainTabControl.RestoreFromXElement(element);
                WSElement = element;
            }
        }

        public void Save(XDocument document, XElement element)
        {
            if (MainTabControl != null)
            {
                MainTabControl.SaveToXElement(element);
                WSElement = element;
            }
        }
    }
    #endregion
    
    #region HFT2 Trading Engine (for Back-to-Back system)
    /// <summary>
    /// Trading engine for v1.8 Hybrid system - uses Bar Close VProR dot signals + 50-period ATR Stop
    /// </summary>
    public class HFT2TradingEngine
    {
        public string Name { get; set; }
        public bool IsLong { get; set; }
        public int Qty { get; set; }
        public bool IsEnabled { get; set; }
        public MarketPosition CurrentPosition { get; set; } = MarketPosition.Flat;
        public Instrument Instrument { get; set; }
        public Account Account { get; set; }
        public BarsPeriod BarsPeriod { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        
        // VProR Parameters
        private int VProR_Length = 9;
        private double UpBand = 70;
        private double LowBand = 30;
        
        // ATR50 Stop Parameters
        private int ATR_Period = 50;
        private double ATR_Multiplier = 2.0;
        private double LockedStopPts = 0;
        
        // BarsRequest
        private BarsRequest barsRequest;
        private Bars bars;
        private int LastProcessedBarCount = 0;
        
        // State
        public int LastConfirmedDot = 0;        // 1=BLUE(Buy), -1=RED(Sell)
        private int LastConfirmedDotBarIndex = -1;
        
        private double EntryPrice = 0;
        private double StopPrice = 0;
        
        private bool TickStopTriggered = false;
        private int TickStopLogThrottle = 0;
        
        private Action<string> Logger;
        
        public HFT2TradingEngine(string name, bool isLong, int qty, Action<string> logger)
        {
            Name = name;
            IsLong = isLong;
            Qty = qty;
            Logger = logger;
            IsEnabled = false;
        }
        
        public void Start(Instrument instrument, Account account, BarsPeriod barsPeriod)
        {
            Instrument = instrument;
            Account = account;
            BarsPeriod = barsPeriod;
            
            Log("INFO", "Starting data subscription...");
            Log("INFO", $"Config: Instrument={instrument?.FullName}, Period={barsPeriod.Value}{barsPeriod.BarsPeriodType}, IsLong={IsLong}, Qty={Qty}");
            Log("INFO", $"VProR: Length={VProR_Length}, UpBand={UpBand}, LowBand={LowBand}");
            Log("INFO", $"ATR Stop: Period={ATR_Period}, Multiplier={ATR_Multiplier}");
            
            barsRequest = new BarsRequest(Instrument, 200);
            barsRequest.BarsPeriod = new BarsPeriod { BarsPeriodType = barsPeriod.BarsPeriodType, Value = barsPeriod.Value };
            barsRequest.TradingHours = Instrument.MasterInstrument.TradingHours;
            barsRequest.Update += OnBarsUpdate;
            
            // The callback may run after Stop or a later Start, when its request is no longer the
            // engine's: it returns at once. Else it sets IsEnabled true and hooks the tick handler
            // regardless of bar count, so an engine is enabled even when fewer than 20 bars
            // loaded.
            barsRequest.Request((barsReq, errorCode, errorMessage) =>
            {
                if (barsReq != barsRequest) return;
                if (errorCode != ErrorCode.NoError)
                {
                    Log("ERROR", $"BarsRequest failed: {errorMessage}");
                    return;
                }
                bars = barsReq.Bars;
                Log("INFO", $"Data subscription active. Bars loaded: {bars?.Count.ToString() ?? "null"}");
                
                // Scan and immediate entry need at least 20 bars, matching the guard in
                // OnBarsUpdate.
                if (bars != null && bars.Count >= 20)
                {
                    ScanHistoryForLastDot();
                    
                    // IMMEDIATE CHECK: Enter if we find a matching dot on startup
                    if (IsTradingTime())
                    {
                        Log("INFO", $"INITIAL CHECK: LastDot={DotDescription(LastConfirmedDot)} @ BarIdx={LastConfirmedDotBarIndex}");
                        TryImmediateEntry("STARTUP");
                    }
                    else
                    {
                        Log("INFO", "Outside trading time, waiting...");
                    }
                    
                    // Set to Count so the first bar that closes after Start is the first one
                    // processed; the history scan already covered the bars loaded here.
                    LastProcessedBarCount = bars.Count;
                }
                
                IsEnabled = true;
                TickStopTriggered = false;
                
                if (Instrument != null)
                {
                    Instrument.MarketDataUpdate += OnTickUpdate;
                    Log("INFO", "Tick-level stop monitoring ACTIVE");
                }
            });
        }
        
        /// <summary>
        /// Unhooks tick and bar handlers, disposes and drops the request and drops the bars, so a
        /// late callback finds its request gone and returns.
        /// </summary>
        public void Stop()
        {
            IsEnabled = false;
            if (Instrument != null)
                Instrument.MarketDataUpdate -= OnTickUpdate;
            if (barsRequest != null)
            {
                barsRequest.Update -= OnBarsUpdate;
                barsRequest.Dispose();
                barsRequest = null;
            }
            bars = null;
            Log("INFO", "Engine stopped");
        }
        
        /// <summary>
        /// Only Last-type updates are checked against the stop. TickStopTriggered keeps one exit
        /// per position when several ticks cross before state changes.
        /// </summary>
        private void OnTickUpdate(object sender, MarketDataEventArgs e)
        {
            if (!IsEnabled || CurrentPosition == MarketPosition.Flat) return;
            if (e.MarketDataType != MarketDataType.Last) return;
            if (TickStopTriggered) return;
            
            double lastPrice = e.Price;
            
            if (CurrentPosition == MarketPosition.Long)
            {
                // StopPrice > 0 skips the check when no stop is set; ExitPosition resets it to 0.
                if (StopPrice > 0 && lastPrice <= StopPrice)
                {
                    TickStopTriggered = true;
                    Log("TICK-STOP", $"◄ EXIT LONG (ATR Stop) @ LastPrice={lastPrice:F2} <= StopPrice={StopPrice:F2}");
                    ExitPosition("ATR_Stop_Tick");
                    return;
                }
                TickStopLogThrottle++;
                // Logs one monitoring line per 100 qualifying ticks to limit log volume.
                if (TickStopLogThrottle >= 100)
                {
                    Log("TICK", $"LONG monitoring: Price={lastPrice:F2} | ATR_Stop={StopPrice:F2}");
                    TickStopLogThrottle = 0;
                }
            }
            else if (CurrentPosition == MarketPosition.Short)
            {
                if (StopPrice > 0 && lastPrice >= StopPrice)
                {
                    TickStopTriggered = true;
                    Log("TICK-STOP", $"▲ EXIT SHORT (ATR Stop) @ LastPrice={lastPrice:F2} >= StopPrice={StopPrice:F2}");
                    ExitPosition("ATR_Stop_Tick");
                    return;
                }
                TickStopLogThrottle++;
                if (TickStopLogThrottle >= 100)
                {
                    Log("TICK", $"SHORT monitoring: Price={lastPrice:F2} | ATR_Stop={StopPrice:F2}");
                    TickStopLogThrottle = 0;
                }
            }
        }
        
        private void OnBarsUpdate(object sender, BarsUpdateEventArgs e)
        {
            if (!IsEnabled || bars == null || bars.Count < 20) return;
            
            try
            {
                // Update fires on every tick, but only a rise in bar count means a bar closed.
                // Storing Count makes the rest run once per new bar and skips repeated ticks.
                if (bars.Count <= LastProcessedBarCount) return;
                LastProcessedBarCount = bars.Count;
                
                // Bars.Count - 1 is the still-forming bar, so the bar just closed is Count - 2;
                // all signal math uses that closed bar only.
                int closedIdx = bars.Count - 2;
                DateTime closedTime = bars.GetTime(closedIdx);
                double closedClose = bars.GetClose(closedIdx);
                double closedOpen = bars.GetOpen(closedIdx);
                double closedHigh = bars.GetHigh(closedIdx);
                double closedLow = bars.GetLow(closedIdx);
                
                double currVProR = CalculateVProR(closedIdx);
                double prevVProR = CalculateVProR(closedIdx - 1);
                double currentATR = CalculateATR50(closedIdx);
                double currentStopPts = currentATR * ATR_Multiplier;
                
                Log("BAR", $"NEW BAR CLOSED @ {closedTime:HH:mm:ss} | O={closedOpen:F2} H={closedHigh:F2} L={closedLow:F2} C={closedClose:F2}");
                Log("BAR", $"  VProR={currVProR:F2} (prev={prevVProR:F2}) | ATR50={currentATR:F4} | StopPts={currentStopPts:F4}");
                Log("BAR", $"  Position={CurrentPosition} | LastDot={DotDescription(LastConfirmedDot)}");
                
                // Dot state is updated before the trading-hours check, so crossings outside the
                // window still become LastConfirmedDot for later immediate entries.
                CheckForNewDot(closedIdx, currVProR, prevVProR);
                
                // Check trading hours
                bool inTradingHours = IsTradingTime();
                
                if (!inTradingHours)
                {
                    Log("TIME", "Outside trading time, skipping trade logic");
                    return;
                }
                
                // Trading hours confirmed → process exits then entries
                ProcessExits(closedIdx, currVProR, prevVProR, currentStopPts);
                
                ProcessEntries(closedIdx, currVProR, prevVProR);
            }
            catch (Exception ex)
            {
                Log("ERROR", $"OnBarsUpdate exception: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Range position of the close among the open and close values of the last VProR_Length
        /// bars, ignoring wicks. Example with Length 9: highest body 110, lowest 100, close 108
        /// gives 100 - (2 / 10 * 100) = 80.
        /// </summary>
        private double CalculateVProR(int idx)
        {
            // Returns 0 when fewer than VProR_Length bars precede idx or idx is out of range. A 0
            // reads as below LowBand, so an early window can register a red crossing.
            if (bars == null || idx < VProR_Length || idx >= bars.Count) return 0;
            double highestBody = double.MinValue, lowestBody = double.MaxValue;
            for (int j = 0; j < VProR_Length; j++)
            {
                int barIdx = idx - j;
                if (barIdx < 0) break;
                double barOpen = bars.GetOpen(barIdx), barClose = bars.GetClose(barIdx);
                highestBody = Math.Max(highestBody, Math.Max(barOpen, barClose));
                lowestBody = Math.Min(lowestBody, Math.Min(barOpen, barClose));
            }
            double range = highestBody - lowestBody;
            // Nine flat bodies at one price give range 0; returning 50, between the bands, avoids
            // dividing by zero and reads as no dot.
            if (range == 0) return 50;
            double c = bars.GetClose(idx);
            double vproR = 100 - ((highestBody - c) / range * 100);
            return vproR;
        }
        
        /// <summary>
        /// Calculate ATR(50): Simple moving average of True Range over 50 bars
        /// </summary>
        private double CalculateATR50(int idx)
        {
            if (bars == null || idx < 1) return 0;
            
            int period = Math.Min(ATR_Period, idx); // limit if not enough bars
            double sumTR = 0;
            
            for (int i = 0; i < period; i++)
            {
                int curIdx = idx - i;
                double high = bars.GetHigh(curIdx);
                double low = bars.GetLow(curIdx);
                double trueRange = high - low;
                
                // True range needs the previous close. Bar 0 has none and falls back to high minus
                // low, though idx >= 1 keeps bar 0 out of the loop.
                if (curIdx > 0)
                {
                    double prevClose = bars.GetClose(curIdx - 1);
                    double tr1 = high - low;
                    double tr2 = Math.Abs(high - prevClose);
                    double tr3 = Math.Abs(low - prevClose);
                    trueRange = Math.Max(tr1, Math.Max(tr2, tr3));
                }
                
                sumTR += trueRange;
            }
            
            // Guard is reached only if ATR_Period is zero or negative, since idx >= 1 here.
            if (period <= 0) return 0;
            return sumTR / period; // SMA of TR = ATR(50)
        }
        
        /// <summary>
        /// Scan history for last confirmed dot on startup
        /// </summary>
        private void ScanHistoryForLastDot()
        {
            if (bars == null || bars.Count < 20) return;
            
            LastConfirmedDot = 0;
            LastConfirmedDotBarIndex = -1;
            
            int lastClosedBarIdx = bars.Count - 2;
            
            Log("SCAN", $"Scanning history from bar {lastClosedBarIdx} backwards for last dot...");
            
            for (int i = lastClosedBarIdx; i >= VProR_Length + 1; i--)
            {
                double currVal = CalculateVProR(i);
                double prevVal = CalculateVProR(i - 1);
                
                if (currVal > UpBand && prevVal <= UpBand)
                {
                    LastConfirmedDot = 1;
                    LastConfirmedDotBarIndex = i;
                    DateTime dotTime = bars.GetTime(i);
                    Log("SCAN", $"Found BLUE DOT @ bar {i} ({dotTime:yyyy-MM-dd HH:mm:ss}) | VProR={currVal:F2} (prev={prevVal:F2})");
                    return;
                }
                else if (currVal < LowBand && prevVal >= LowBand)
                {
                    LastConfirmedDot = -1;
                    LastConfirmedDotBarIndex = i;
                    DateTime dotTime = bars.GetTime(i);
                    Log("SCAN", $"Found RED DOT @ bar {i} ({dotTime:yyyy-MM-dd HH:mm:ss}) | VProR={currVal:F2} (prev={prevVal:F2})");
                    return;
                }
            }
            Log("SCAN", "No dots found in history");
        }

        /// <summary>
        /// The blue and red checks are separate ifs, but a value can't be above UpBand and below
        /// LowBand together, so at most one fires per bar.
        /// </summary>
        private void CheckForNewDot(int closedIdx, double vproR, double vproR_prev)
        {
            if (vproR > UpBand && vproR_prev <= UpBand)
            {
                LastConfirmedDot = 1;
                LastConfirmedDotBarIndex = closedIdx;
                DateTime dotTime = bars.GetTime(closedIdx);
                Log("DOT", $"★ NEW BLUE DOT @ bar {closedIdx} ({dotTime:HH:mm:ss}) | VProR={vproR:F2} crossed above {UpBand}");
            }
            if (vproR < LowBand && vproR_prev >= LowBand)
            {
                LastConfirmedDot = -1;
                LastConfirmedDotBarIndex = closedIdx;
                DateTime dotTime = bars.GetTime(closedIdx);
                Log("DOT", $"★ NEW RED DOT @ bar {closedIdx} ({dotTime:HH:mm:ss}) | VProR={vproR:F2} crossed below {LowBand}");
            }
        }
        
        private void ProcessEntries(int closedIdx, double vproR, double vproR_prev)
        {
            if (CurrentPosition != MarketPosition.Flat) return;
            
            if (IsLong)
            {
                if (vproR > UpBand && vproR_prev <= UpBand)
                {
                    ExecuteEntry(closedIdx, "NEW_DOT");
                }
                else
                {
                    Log("ENTRY", $"Waiting for BLUE dot (VProR cross above {UpBand}). Current VProR={vproR:F2}");
                }
            }
            else
            {
                if (vproR < LowBand && vproR_prev >= LowBand)
                {
                    ExecuteEntry(closedIdx, "NEW_DOT");
                }
                else
                {
                    Log("ENTRY", $"Waiting for RED dot (VProR cross below {LowBand}). Current VProR={vproR:F2}");
                }
            }
        }
        
        /// <summary>
        /// Enters on the most recent dot even if it printed many bars ago, at the last closed bar's
        /// close, not the dot bar's close.
        /// </summary>
        public void TryImmediateEntry(string tag)
        {
            if (CurrentPosition != MarketPosition.Flat)
            {
                Log("ENTRY", $"TryImmediateEntry({tag}): Already in position ({CurrentPosition}), skipping");
                return;
            }
            if (bars == null || bars.Count < 20)
            {
                Log("ENTRY", $"TryImmediateEntry({tag}): Not enough bars ({bars?.Count ?? 0})");
                return;
            }
            
            if (IsLong)
            {
                if (LastConfirmedDot == 1)
                {
                    Log("ENTRY", $"TryImmediateEntry({tag}): Last dot is BLUE @ bar {LastConfirmedDotBarIndex} → ENTERING LONG");
                    int closedIdx = bars.Count - 2;
                    ExecuteEntry(closedIdx, "IMMEDIATE_" + tag);
                }
                else
                {
                    Log("ENTRY", $"TryImmediateEntry({tag}): Last dot is {DotDescription(LastConfirmedDot)} → NO ENTRY (need BLUE)");
                }
            }
            else
            {
                if (LastConfirmedDot == -1)
                {
                    Log("ENTRY", $"TryImmediateEntry({tag}): Last dot is RED @ bar {LastConfirmedDotBarIndex} → ENTERING SHORT");
                    int closedIdx = bars.Count - 2;
                    ExecuteEntry(closedIdx, "IMMEDIATE_" + tag);
                }
                else
                {
                    Log("ENTRY", $"TryImmediateEntry({tag}): Last dot is {DotDescription(LastConfirmedDot)} → NO ENTRY (need RED)");
                }
            }
        }
        
        /// <summary>
        /// The stop distance is fixed at entry from ATR at that bar and never trails. Example:
        /// ATR50 3.5 with multiplier 2.0 gives 7 points, so a long at 4500 stops at 4493.
        /// </summary>
        private void ExecuteEntry(int closedIdx, string tag)
        {
            double entryClose = bars.GetClose(closedIdx);
            double atrNow = CalculateATR50(closedIdx);
            double stopPtsNow = atrNow * ATR_Multiplier;
            
            LockedStopPts = stopPtsNow;
            EntryPrice = entryClose;
            // Reset so the tick monitor can fire again for this new position after a prior
            // stop-out.
            TickStopTriggered = false;
            TickStopLogThrottle = 0;
            
            if (IsLong)
            {
                CurrentPosition = MarketPosition.Long;
                StopPrice = EntryPrice - LockedStopPts;
                Log("ENTRY", "══════════════════════════════════════");
                Log("ENTRY", $"► LONG {tag}");
                Log("ENTRY", $"  EntryPrice={EntryPrice:F2}");
                Log("ENTRY", $"  ATR Stop: LockedStopPts={LockedStopPts:F4}, StopPrice={StopPrice:F2}");
                Log("ENTRY", $"  ATR50={atrNow:F4}");
                Log("ENTRY", "══════════════════════════════════════");
            }
            else
            {
                CurrentPosition = MarketPosition.Short;
                StopPrice = EntryPrice + LockedStopPts;
                Log("ENTRY", "══════════════════════════════════════");
                Log("ENTRY", $"▼ SHORT {tag}");
                Log("ENTRY", $"  EntryPrice={EntryPrice:F2}");
                Log("ENTRY", $"  ATR Stop: LockedStopPts={LockedStopPts:F4}, StopPrice={StopPrice:F2}");
                Log("ENTRY", $"  ATR50={atrNow:F4}");
                Log("ENTRY", "══════════════════════════════════════");
            }
        }
        
        /// <summary>
        /// Bar-close exits:
        /// - Opposite dot signal: go flat
        /// - ATR Stop hit on bar close (backup to the tick-level stop): go flat
        /// </summary>
        private void ProcessExits(int closedIdx, double vproR, double vproR_prev, double currentStopPts)
        {
            if (CurrentPosition == MarketPosition.Flat) return;
            
            double closedClose = bars.GetClose(closedIdx);
            
            if (CurrentPosition == MarketPosition.Long)
            {
                Log("EXIT", $"  LONG bar-close checks: Close={closedClose:F2} | ATR_Stop={StopPrice:F2} | VProR={vproR:F2}");
                
                // Exit 1: Red dot signal → go flat
                if (vproR < LowBand && vproR_prev >= LowBand)
                {
                    Log("EXIT", $"◄ EXIT LONG (Signal: RED DOT) @ VProR={vproR:F2} crossed below {LowBand}");
                    ExitPosition("Signal_RedDot");
                    return;
                }
                
                // Exit 2: ATR Stop hit on bar close → go flat
                if (closedClose <= StopPrice)
                {
                    Log("EXIT", $"◄ EXIT LONG (ATR Stop bar-close backup) @ Close={closedClose:F2} <= StopPrice={StopPrice:F2}");
                    ExitPosition("ATR_Stop_BarClose");
                    return;
                }
            }
            else if (CurrentPosition == MarketPosition.Short)
            {
                Log("EXIT", $"  SHORT bar-close checks: Close={closedClose:F2} | ATR_Stop={StopPrice:F2} | VProR={vproR:F2}");
                
                // Exit 1: Blue dot signal → go flat
                if (vproR > UpBand && vproR_prev <= UpBand)
                {
                    Log("EXIT", $"▲ EXIT SHORT (Signal: BLUE DOT) @ VProR={vproR:F2} crossed above {UpBand}");
                    ExitPosition("Signal_BlueDot");
                    return;
                }
                
                // Exit 2: ATR Stop hit on bar close → go flat
                if (closedClose >= StopPrice)
                {
                    Log("EXIT", $"▲ EXIT SHORT (ATR Stop bar-close backup) @ Close={closedClose:F2} >= StopPrice={StopPrice:F2}");
                    ExitPosition("ATR_Stop_BarClose");
                    return;
                }
            }
        }
        
        /// <summary>
        /// Position is only simulated: no order is sent, and state just returns to Flat with the
        /// stop values cleared.
        /// </summary>
        private void ExitPosition(string reason)
        {
            Log("EXIT", "══════════════════════════════════════");
            Log("EXIT", $"  Position {CurrentPosition} → FLAT (reason: {reason})");
            Log("EXIT", "══════════════════════════════════════");
            CurrentPosition = MarketPosition.Flat;
            LockedStopPts = 0;
            EntryPrice = 0;
            StopPrice = 0;
        }
        
        /// <summary>
        /// Times are HHMM integers taken from the still-forming bar. Both zero or equal bounds mean
        /// no restriction. StartTime &gt; EndTime wraps past midnight, e.g. 2200 to 0300 accepts
        /// 2330 and 0130. EndTime is exclusive.
        /// </summary>
        private bool IsTradingTime()
        {
            if (bars == null || bars.Count == 0) return false;
            if (StartTime == 0 && EndTime == 0) return true;
            DateTime time = bars.GetTime(bars.Count - 1);
            int timeInt = time.Hour * 100 + time.Minute;
            if (StartTime == EndTime) return true;
            bool inDayRange;
            if (StartTime < EndTime)
                inDayRange = timeInt >= StartTime && timeInt < EndTime;
            else
                inDayRange = timeInt >= StartTime || timeInt < EndTime;
            
            if (!inDayRange) Log("TIME", $"Time {timeInt} outside window [{StartTime}-{EndTime}]");
            return inDayRange;
        }
        
        private string DotDescription(int dot)
        {
            if (dot == 1) return "BLUE (Buy)";
            if (dot == -1) return "RED (Sell)";
            return "NONE";
        }
        
        private void Log(string category, string message)
        {
            Logger?.Invoke($"[{Name}][{category}] {message}");
        }
    }
    #endregion
    #region Extreme Energy Monitor (for HFT - Monitor Only)
    /// <summary>
    /// Extreme Energy Monitor for HFT - monitors 4 timeframes but only shows status
    /// </summary>
    public class ExtremeEnergyMonitorHFT
    {
        private int Period1 = 3;
        private int Period2 = 7;
        private int Period3 = 14;
        private double PipsMinSepPercent = 50;
        private double Factor = 1.2;
        
        private BarsRequest[] barsRequests = new BarsRequest[4];
        private Bars[] barsData = new Bars[4];
        public int[] States = new int[4];
        
        private bool isRunning = false;
        private Instrument Instrument;
        
        public void Start(Instrument instrument)
        {
            Instrument = instrument;
            if (Instrument == null) return;
            isRunning = true;
        }
        
        public void Stop()
        {
            isRunning = false;
            for (int i = 0; i < 4; i++)
            {
                barsRequests[i]?.Dispose();
                barsRequests[i] = null;
                barsData[i] = null;
                States[i] = 0;
            }
        }
        
        /// <summary>
        /// Slots 0 to 3 each hold one timeframe. Re-setting a slot disposes and drops the old request,
        /// whose late callback then returns, and resets its state to 0 until the new data arrives.
        /// </summary>
        public void SetSlot(int slot, BarsPeriodType type, int value)
        {
            if (slot < 0 || slot > 3 || Instrument == null || !isRunning) return;
            
            barsRequests[slot]?.Dispose();
            barsRequests[slot] = null;
            barsData[slot] = null;
            States[slot] = 0;
            
            BarsRequest br = new BarsRequest(Instrument, 500);
            br.BarsPeriod = new BarsPeriod { BarsPeriodType = type, Value = value };
            br.TradingHours = Instrument.MasterInstrument.TradingHours;
            br.Update += (sender, e) =>
            {
                if (!isRunning) return;
                Bars b = barsData[slot];
                // The update handler uses the forming bar (Count - 1), unlike the engine, so the
                // state can change intrabar.
                if (b == null || b.Count < 20) return;
                int idx = b.Count - 1;
                States[slot] = CalculateState(b, idx);
            };
            
            barsRequests[slot] = br;
            br.Request((barsReq, errorCode, errorMessage) =>
            {
                if (barsRequests[slot] != barsReq || errorCode != ErrorCode.NoError) return;
                barsData[slot] = barsReq.Bars;
                
                if (barsData[slot] != null && barsData[slot].Count >= 20)
                {
                    int idx = barsData[slot].Count - 1;
                    States[slot] = CalculateState(barsData[slot], idx);
                }
            });
        }
        
        /// <summary>
        /// Returns 1 when the fast EMA is above the middle one and the three EMAs are spread more
        /// than 60% of ATR(14) (50% times 1.2), -1 for the mirror case, else 0. The middle EMA uses
        /// opens, the others closes.
        /// </summary>
        private int CalculateState(Bars b, int idx)
        {
            // Below 14 bars the ATR and EMAs are too short, so the state is 0.
            if (b == null || idx < Period3 || idx < 14) return 0;
            
            double emaP1 = CalculateEMA(b, idx, Period1, true);
            double emaP2 = CalculateEMA(b, idx, Period2, false);
            double emaP3 = CalculateEMA(b, idx, Period3, true);
            
            double topBandEMA = Math.Max(Math.Max(emaP1, emaP2), emaP3);
            double bottomBandEMA = Math.Min(Math.Min(emaP1, emaP2), emaP3);
            double bandsEMA = topBandEMA - bottomBandEMA;
            
            double atr = CalculateATR(b, idx, 14);
            double pipsMinSep = atr * (PipsMinSepPercent / 100.0);
            
            bool isBlue = emaP1 > emaP2 && bandsEMA > (pipsMinSep * Factor);
            bool isRed = emaP2 > emaP1 && bandsEMA > (pipsMinSep * Factor);
            
            if (isBlue) return 1;
            if (isRed) return -1;
            return 0;
        }
        
        /// <summary>
        /// Seeded from bar 0 and run over the whole series each call, so cost grows with bar count
        /// and results depend on how much history loaded.
        /// </summary>
        private double CalculateEMA(Bars b, int endIdx, int period, bool useClose)
        {
            double multiplier = 2.0 / (period + 1);
            int startIdx = 0;
            double ema = useClose ? b.GetClose(startIdx) : b.GetOpen(startIdx);
            for (int i = startIdx + 1; i <= endIdx; i++)
            {
                double price = useClose ? b.GetClose(i) : b.GetOpen(i);
                ema = (price - ema) * multiplier + ema;
            }
            return ema;
        }
        
        /// <summary>
        /// Wilder-style smoothing: each step moves by 1/period of the gap to the new true range,
        /// seeded from bar 1's true range.
        /// </summary>
        private double CalculateATR(Bars b, int idx, int period)
        {
            if (idx < 1) return 0;
            double multiplier = 1.0 / period;
            int startIdx = 1;
            double high = b.GetHigh(startIdx);
            double low = b.GetLow(startIdx);
            double range = high - low;
            double prevClose = b.GetClose(startIdx - 1);
            double tr = Math.Max(range, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
            for (int i = startIdx + 1; i <= idx; i++)
            {
                high = b.GetHigh(i);
                low = b.GetLow(i);
                range = high - low;
                prevClose = b.GetClose(i - 1);
                tr = (Math.Max(range, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose))) - tr) * multiplier + tr;
            }
            return tr;
        }
    }
    #endregion
}
