using System.Xml.Serialization;

namespace nas3g
{
    /// <summary>
    /// The NAS alert feed (WdDrive.Alerts), an RSS 2.0 document read with XmlSerializer: rss holds
    /// channels, a channel holds items, one item per alert.
    /// </summary>
    [XmlRoot("rss", Namespace = "", IsNullable = false)]
    public class rss
    {
        [XmlElement("channel")]
        public rssChannel[] channel { get; set; }

        [XmlAttribute]
        public string version { get; set; }
    }

    public class rssChannel
    {
        public string title { get; set; }

        public string link { get; set; }

        public string description { get; set; }

        [XmlElement("item")]
        public rssChannelItem[] item { get; set; }
    }

    public class rssChannelItem
    {
        public string title { get; set; }

        public string link { get; set; }

        public string description { get; set; }

        public string pubDate { get; set; }

        public string guid { get; set; }
    }
}
