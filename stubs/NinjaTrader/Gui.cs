// Stand-in for NinjaTrader 8, the host program that loads the AddOn; it is not NinjaTrader.
// The GUI half: plain WPF types with the members the AddOn calls. The host creates the AddOn,
// moves it through its states and shows its windows; none of that is rebuilt here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults }

    public abstract class AddOnBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; internal set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// The host spreads windows over several UI threads; here it is the application's one.
        /// </summary>
        public static Dispatcher RandomDispatcher { get { return Application.Current.Dispatcher; } }
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>
    /// The host's floating-point helpers live here; the AddOn names the namespace and calls none.
    /// </summary>
    internal static class FloatingPointHelpers { }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : Window
    {
        public DependencyObject FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }

    public interface IWorkspacePersistence
    {
        WorkspaceOptions WorkspaceOptions { get; set; }
        void Restore(XDocument document, XElement element);
        void Save(XDocument document, XElement element);
    }

    /// <summary>
    /// Registers a window with the host's workspaces, which are not rebuilt here.
    /// </summary>
    public class WorkspaceOptions
    {
        public WorkspaceOptions(string name, IWorkspacePersistence window) { }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTMenuItem : MenuItem { }

    public interface INTTabFactory
    {
        NTWindow CreateParentWindow();
        NTTabPage CreateTabPage(string typeName, bool isNewWindow);
    }

    public abstract class NTTabPage : UserControl
    {
        protected internal abstract void Save(XElement element);
        protected internal abstract void Restore(XElement element);

        /// <summary>
        /// Called when the page's window closes.
        /// </summary>
        public virtual void Cleanup() { }
    }

    public class NTWindow : Window
    {
        public string Caption { get { return Title; } set { Title = value; } }
        public TabControl MainTabControl { get { return Content as TabControl; } }

        protected override void OnClosed(EventArgs e)
        {
            if (MainTabControl != null)
                foreach (NTTabPage page in MainTabControl.TabPages())
                    page.Cleanup();
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// Dragging tabs between windows is the host's and is not rebuilt: the settings are only kept.
    /// </summary>
    public static class TabControlManager
    {
        private static readonly DependencyProperty IsMovableProperty = DependencyProperty.RegisterAttached("IsMovable", typeof(bool), typeof(TabControlManager));
        private static readonly DependencyProperty FactoryProperty = DependencyProperty.RegisterAttached("Factory", typeof(INTTabFactory), typeof(TabControlManager));

        public static void SetIsMovable(TabControl tabControl, bool isMovable) { tabControl.SetValue(IsMovableProperty, isMovable); }
        public static void SetFactory(TabControl tabControl, INTTabFactory factory) { tabControl.SetValue(FactoryProperty, factory); }
    }

    public static class TabControlExtensions
    {
        public static void AddNTTabPage(this TabControl tabControl, NTTabPage page)
        {
            tabControl.Items.Add(new TabItem { Content = page });
        }

        /// <summary>
        /// Each page saves into a TabPage element of its own, in tab order.
        /// </summary>
        public static void SaveToXElement(this TabControl tabControl, XElement element)
        {
            element.Elements("TabPage").Remove();
            foreach (NTTabPage page in tabControl.TabPages())
            {
                XElement pageElement = new XElement("TabPage");
                page.Save(pageElement);
                element.Add(pageElement);
            }
        }

        public static void RestoreFromXElement(this TabControl tabControl, XElement element)
        {
            List<XElement> saved = element.Elements("TabPage").ToList();
            List<NTTabPage> pages = tabControl.TabPages().ToList();
            for (int i = 0; i < Math.Min(saved.Count, pages.Count); i++)
                pages[i].Restore(saved[i]);
        }

        internal static IEnumerable<NTTabPage> TabPages(this TabControl tabControl)
        {
            return tabControl.Items.OfType<TabItem>().Select(item => item.Content).OfType<NTTabPage>();
        }
    }
}
