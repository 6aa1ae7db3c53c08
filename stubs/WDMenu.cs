// Stand-in for the tray host's menu library: the interfaces a plug-in's menu is made of and the menu item classes.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;

namespace WDMenu.Functions
{
    public interface IWDMenu
    {
        string AppName { get; }
        string AppVersion { get; }
        IEnumerable<IMenuItem> MenuItems { get; }
        void DoDefaultAction();
        AutoResetEvent MenuChanged { get; }
        string LaunchCommandArgument { get; }
    }

    public interface IMenuItem
    {
        object Tag { get; }
    }

    public interface IMenuOption : IMenuItem
    {
        bool IsEnabled { get; set; }
        bool IsVisible { get; set; }
    }
}

namespace WDMenu.Factories
{
    using WDMenu.Functions;

    public class MenuOption : IMenuOption
    {
        public MenuOption(string text, IEnumerable<IMenuItem> children, object tag)
        {
            Text = text;
            Tag = tag;
            Children = children == null ? new List<IMenuItem>() : new List<IMenuItem>(children);
            IsEnabled = true;
            IsVisible = true;
        }

        public string Text { get; set; }
        public object Tag { get; set; }
        public List<IMenuItem> Children { get; private set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public Uri IconUri { get; set; }
    }

    public class MenuSeparator : IMenuItem
    {
        public object Tag { get { return null; } }
    }
}
