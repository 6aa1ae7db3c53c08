/*
 * Checks the software update path. Offer writes a one-entry update feed under Root and points
 * QV_UPDATE_FEED at it, and a run with the update check at zero delay compares the offered version
 * with its own. A newer version posts a notification and shows the last menu item, while an older
 * one, or a check whose web requests cannot get out, posts nothing and keeps the item hidden.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WDMenu.Factories;
using Xunit;

namespace ObsaVio.QuickViewPlugin.Tests
{
    [Collection("plug-in")]
    public class SoftwareUpdateTests
    {
        private static void Offer(string version)
        {
            string feed = Path.Combine(Stage.Root, "feed.xml");
            File.WriteAllText(feed, "<updates><update id=\"QuickViewPlugin\" version=\"" + version + "\" /></updates>");
            Environment.SetEnvironmentVariable("QV_UPDATE_FEED", feed);
        }

        private static MenuOption SoftwareUpdateItem(Run run)
        {
            // The software update item is the last MenuOption of the top menu, after the about
            // item.
            return run.Plugin.MenuItems.OfType<MenuOption>().Last();
        }

        [Fact]
        public void ANewerVersionPostsTheUpdateNotificationAndShowsTheItem()
        {
            Offer("9.1.0");
            using (var run = new Run("", "SoftwareUpdateCheckStart=0,0,0,0,0"))
            {
                var notification = run.WaitFor("Software update available 9.1.0");
                Assert.Contains("version 9.1.0 is available", Stage.Printed(notification.Action.DoAction));
                Stage.Until(() => SoftwareUpdateItem(run).IsVisible, "the software update item");
                Assert.Contains("version 9.1.0 is available", Stage.Printed(() => Run.Click(SoftwareUpdateItem(run))));
            }
        }

        [Fact]
        public void NoUpdateOrNoConnectivityPostsNothing()
        {
            Offer("1.0.0");
            using (var run = new Run("", "SoftwareUpdateCheckStart=0,0,0,0,0"))
            {
                // Two seconds let the immediate check finish before the absence of its
                // notification is asserted.
                Thread.Sleep(2000);
                Assert.DoesNotContain(run.Notifications, n => n.Name.StartsWith("Software update"));
                Assert.False(SoftwareUpdateItem(run).IsVisible);
            }

            Offer("9.1.0");
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Sending web requests through loopback port 9 makes the check fail to connect, so
            // even 9.1.0 posts nothing; the finally puts back the proxy Stage set, which later
            // runs need for their connectivity check.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true);
            try
            {
                using (var run = new Run("", "SoftwareUpdateCheckStart=0,0,0,0,0"))
                {
                    Thread.Sleep(2000);
                    Assert.DoesNotContain(run.Notifications, n => n.Name.StartsWith("Software update"));
                    Assert.False(SoftwareUpdateItem(run).IsVisible);
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
