namespace DUService.Rss
{
    /// <summary>
    /// Holds the news settings that ServiceCore gives it. Feeds and pills
    /// are fetched by Presenter and BODNNManager.
    /// </summary>
    public class Manager
    {
        public Manager(string rssUrl)
        {
        }

        public DUS.Plugin.Constants Constants { get; set; }

        public RENVITIX.Common.Utils.Console Utils { get; set; }

        public RENVITIX.Common.Model.ProxySetup modelServiceProxy { get; set; }
    }
}
