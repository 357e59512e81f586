/*
 * Declares a serializable item record with a date, title, description and link, nested in an
 * otherwise empty class.
 */
using System;

namespace DUService.Rss
{
    public class Structure
    {
        [Serializable]
        public struct Items
        {
            public DateTime Date;
            public string Title;
            public string Description;
            public string Link;
        }

        public Structure()
        {
        }
    }
}
