// The example host: does the tray host's part for the plug-in on the console. It prints the menu and each
// notification, and reads commands: click PATH, dismiss N, action N, external ARGS..., menu, quit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObsaVio.QuickViewPlugin;
using WDMenu.Factories;
using WDMenu.Functions;
using WDNotify.Functions;

namespace QuickViewHost
{
    public static class Program
    {
        /// <summary>
        /// Every notification received, in the order it arrived. dismiss N and action N take entry
        /// N, counted from 1. Nothing is removed, so a dismissed notification keeps its number. The
        /// list is also the lock that keeps notification lines and menu printouts from mixing on
        /// the console.
        /// </summary>
        private static readonly List<IWDNotification> Notifications = new List<IWDNotification>();
        private static QV _Plugin;

        public static void Main()
        {
            _Plugin = new QV();
            _Plugin.Notify(OnNotification, CancellationToken.None);
            Console.WriteLine("Commands: click PATH (e.g. click nas1/Open), dismiss N, action N, external ARGS..., menu, quit");
            PrintMenu();
            // As a background thread, the menu watcher does not keep the process alive after Main
            // returns, even while it is blocked in WaitOne.
            new Thread(() => { while (_Plugin.MenuChanged.WaitOne()) { PrintMenu(); } }) { IsBackground = true }.Start();

            string line;
            // When input ends, ReadLine gives null, which ends the loop just as quit does.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Only the first space splits the line, so 'external a b' gives the command
                // 'external' and the rest 'a b'.
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : "";
                // A failing command prints its message and the loop goes on. 'dismiss x' fails in
                // int.Parse, and 'dismiss 0' or a number past the list fails in the list's
                // indexer.
                try
                {
                    switch (words[0])
                    {
                        case "click": Click(rest); break;
                        case "dismiss": _Plugin.NotificationRemoved(Notification(rest)); break;
                        case "action": Action(Notification(rest)); break;
                        // Split(' ') keeps empty strings, so an empty rest gives one empty
                        // argument and a doubled space puts an empty one between.
                        case "external": _Plugin.ExternalNotification(rest.Split(' ')); break;
                        case "menu": PrintMenu(); break;
                        case "": break;
                        default: Console.WriteLine("Unknown command: " + words[0]); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            _Plugin.Dispose();
        }

        private static void OnNotification(IWDNotification notification)
        {
            lock (Notifications)
            {
                Notifications.Add(notification);
                // The printed number is the count just after adding, which is the number that
                // dismiss and action take for this notification.
                Console.WriteLine("Notification {0}: {1} - {2} ({3}) Type={4} ID={5}{6}", Notifications.Count, notification.Name,
                    notification.Description, notification.Time, notification.Type, notification.ID, notification.Action == null ? "" : " [has action]");
            }
        }

        private static IWDNotification Notification(string number)
        {
            lock (Notifications)
            {
                return Notifications[int.Parse(number) - 1];
            }
        }

        private static void Action(IWDNotification notification)
        {
            if (notification.Action == null)
            {
                Console.WriteLine("That notification has no action.");
                return;
            }
            notification.Action.DoAction();
        }

        /// <summary>Runs the item at the path of texts, as the tray does when it is clicked; a text matches by its first line.</summary>
        private static void Click(string path)
        {
            IEnumerable<IMenuItem> items = _Plugin.MenuItems;
            MenuOption item = null;
            foreach (string text in path.Split('/'))
            {
                // The first visible MenuOption whose first text line, trimmed, equals the path
                // text is taken. Separators and hidden items never match, so 'nas1/Open' needs a
                // visible nas1 that has a visible child Open.
                item = items.OfType<MenuOption>().FirstOrDefault(m => m.IsVisible && m.Text.Split('\n')[0].Trim() == text);
                if (item == null)
                {
                    Console.WriteLine("No menu item " + text);
                    return;
                }
                items = item.Children.ToArray();
            }
            // item is set here, because Split gives at least one text and each failed lookup
            // returns. A found item that is disabled or has no command is refused rather than run.
            if (!item.IsEnabled || item.Command == null)
            {
                Console.WriteLine(path + " cannot be clicked now.");
                return;
            }
            item.Command.Execute(item.CommandParameter);
        }

        private static void PrintMenu()
        {
            lock (Notifications)
            {
                Console.WriteLine("Menu:");
                Print(_Plugin.MenuItems, "  ");
            }
        }

        private static void Print(IEnumerable<IMenuItem> items, string indent)
        {
            foreach (IMenuItem item in items.ToArray())
            {
                var option = item as MenuOption;
                if (option == null)
                {
                    Console.WriteLine(indent + "----");
                    continue;
                }
                // Only Environment.NewLine is replaced by ' | ', so on Windows a bare '\n' still
                // breaks the line. Hidden items are listed too, though Click skips them.
                Console.WriteLine(indent + option.Text.Replace(Environment.NewLine, " | ") + (option.IsEnabled ? "" : " [disabled]") + (option.IsVisible ? "" : " [hidden]"));
                Print(option.Children, indent + "  ");
            }
        }
    }
}
