namespace RENVITIX.Common.Model
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// The site update info element, containing Name and URL properties.
    /// </summary>
    [Serializable]
    public class QueueSiteUpdateInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueueSiteUpdateInfo"/> class.
        /// </summary>
        public QueueSiteUpdateInfo()
        {
        }

        /// <summary>
        /// Gets or sets the Name of the upload site.
        /// </summary>
        public string Name
        {
            // Plain name and URL pair, with no checks on either value.
            get
            {
                return this.nameField;
            }

            set
            {
                this.nameField = value;
            }
        }

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        public string URL
        {
            get
            {
                return this.uRLField;
            }

            set
            {
                this.uRLField = value;
            }
        }

        /// <summary>
        /// The name of the upload site.
        /// </summary>
        private string nameField;

        /// <summary>
        /// The url of the upload site.
        /// </summary>
        private string uRLField;
    }
}
