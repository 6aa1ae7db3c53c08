using System;
using System.Collections.Generic;
using WDAppPlugin;
using WDNotify.Functions;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Will present the user with the Software Update dialog when DoAction() is invoked
    /// </summary>
    public class SoftwareUpdateNotificationAction : IWDNotificationAction, IPropertyBag, IDisposable
    {
        public string Type { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Never assigned here, so it stays null unless a derived class sets it.
        /// </summary>
        public Dictionary<String, String> PropertyBag { get; protected set; }

        public void DoAction()
        {
            // The update target is whatever the "UpdateSWID" app setting holds, and the third
            // argument is always empty.
            Utilities.UpdateManager.PresentUpdateDialog(Utilities.PluginName, Utilities.GetAppSetting("UpdateSWID"), "");
        }

        public void Dispose()
        {
            //nothing needs to be disposed for this object
        }
    }
}
