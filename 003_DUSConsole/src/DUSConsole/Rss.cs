/*
 * Declares a serializable Items struct that holds one entry's date, title, description and link as
 * public fields, nested in an empty Rss class.
 */
using System;
using System.Xml.Schema;

namespace DUSConsole
{
    /// <summary>
    /// Summary description for Rss.
    /// </summary>
    public class Rss
    {
        public Rss()
        {

        }

        #region Items
        [Serializable]
        public struct Items
        {
            public DateTime Date;
            public string Title;
            public string Description;
            public string Link;
        }
        #endregion
    }
}
