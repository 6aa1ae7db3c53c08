/*
 * Holds one notification's data for the host's notification interfaces. The constructor sets
 * defaults so that a new instance is visible, enabled and persisted, is tagged with the plugin's
 * name, and carries a property bag.
 */
using System;
using System.Collections.Generic;
using WDNotify.Functions;
using WDAppPlugin;

namespace ObsaVio.QuickViewPlugin
{
    public class Notification:IWDNotification, IPropertyBag, IDisposable
    {
        public Notification()
        {
            IsVisible = true;
            Persist = true;
            IsEnabled = true;
            // Type and ID each get a fresh GUID written as 32 hex digits without dashes, so
            // separate instances get distinct values unless a caller sets them.
            Type = Guid.NewGuid().ToString("N");
            ID = Guid.NewGuid().ToString("N");
            AppName = Utilities.PluginName;
            PropertyBag = new Dictionary<String, String>();
            // The bag starts with this one entry set to the string form of true.
            PropertyBag.Add("PreserveUniqueNotifications", Boolean.TrueString);
        }

        public void Dispose()
        {
            //nothing needs to be disposed for this object
        }

        public string AppName { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Uri NotificationImage { get; set; }
        public BalloonTipIcon BalloonTipIcon { get; set; }
        public string Color { get; set; }
        public DateTime Time { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool Persist { get; set; }
        public IWDNotificationAction Action { get; internal set; }
        public Dictionary<string, string> PropertyBag { get; protected set; }
    }
}
