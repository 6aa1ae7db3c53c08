using System.Xml.Serialization;

namespace ObsaVio.QuickViewPlugin.nas3g
{
    /// <summary>
    /// A NAS device's alert feed (RSS 2.0): each item's link holds alert_id= and timestamp=.
    /// </summary>
    [XmlRoot("rss")]
    public class rss
    {
        [XmlElement("channel")]
        public rssChannel[] channel;
    }

    public class rssChannel
    {
        [XmlElement("item")]
        public rssChannelItem[] item;
    }

    public class rssChannelItem
    {
        public string title;
        public string link;
        public string description;
        public string pubDate;
    }
}
