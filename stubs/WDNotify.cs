// Stand-in for the tray host's notification library: the interfaces between the host and a plug-in's notifications.
using System;
using System.Threading;
using System.Threading.Tasks;
using WDAppPlugin;

namespace WDNotify.Functions
{
    using WDNotify.Factories;

    public interface IWDNotify
    {
        string Locale { get; set; }
        string[] GetSupportedLocales();
        Task Notify(NotifyHandler callback, CancellationToken cancellationToken);
        Task NotifyUpdate(NotifyHandler callback, CancellationToken cancellationToken);
        IWDNotification GetNotification(string id);
        void ExternalNotification(string[] parameters);
        void NotificationRemoved(IWDNotification notification);
    }

    public interface IWDNotification
    {
        string AppName { get; }
        string Category { get; }
        string Type { get; }
        string ID { get; }
        string Name { get; }
        string Description { get; }
        Uri NotificationImage { get; }
        BalloonTipIcon BalloonTipIcon { get; }
        string Color { get; }
        DateTime Time { get; }
        bool IsEnabled { get; }
        bool IsVisible { get; }
        bool Persist { get; }
        IWDNotificationAction Action { get; }
    }

    public interface IWDNotificationAction
    {
        string Type { get; }
        string ID { get; }
        string Name { get; }
        string Description { get; }
        void DoAction();
    }
}

namespace WDNotify.Factories
{
    public delegate void NotifyHandler(WDNotify.Functions.IWDNotification notification);
}
