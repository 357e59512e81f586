namespace RENVITIX.Common.Model
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Update information of a session or a section.
    /// </summary>
    [Serializable]
    public class QueueSectionUpdateInfo
    {
        /// <summary>
        /// The product code element.
        /// </summary>
        private string productCodeField;

        /// <summary>
        /// The line code element.
        /// </summary>
        private string lineCodeField;

        /// <summary>
        /// The extension element.
        /// </summary>
        private string extensionField;

        /// <summary>
        /// The product description element.
        /// </summary>
        private string productDescriptionField;

        /// <summary>
        /// The description element.
        /// </summary>
        private string descriptionHTMLField;

        /// <summary>
        /// The document url element.
        /// </summary>
        private string documentUrlField;

        /// <summary>
        /// The releaseDate element.
        /// </summary>
        private System.DateTime releaseDateField;

        /// <summary>
        /// The section name field.
        /// </summary>
        private string sectionNameField;

        /// <summary>
        /// The release code element.
        /// </summary>
        private string releaseCodeField;

        /// <summary>
        /// The package dir.
        /// </summary>
        private string packageDirField;

        /// <summary>
        /// The bytes original.
        /// </summary>
        private int bytesOriginal;

        /// <summary>
        /// The bytes downloaded.
        /// </summary>
        private int bytesDownloaded;

        /// <summary>
        /// The ts downloaded.
        /// </summary>
        private TimeSpan tsDownloaded;

        /// <summary>
        /// The package type element.
        /// </summary>
        private QueuePackageTypes packageTypeField;

        /// <summary>
        /// The page information element.
        /// </summary>
        private QueueUpdateInfo[] updatesField;

        /// <summary>
        /// The sites.
        /// </summary>
        private QueueSiteUpdateInfo[] sites;

        /// <summary>
        /// Gets or sets the BytesOriginal.
        /// </summary>
        public int BytesOriginal
        {
            // The byte counts are int, so this model can only represent sizes up to int.MaxValue,
            // about 2 GB.
            get
            {
                return this.bytesOriginal;
            }

            set
            {
                this.bytesOriginal = value;
            }
        }

        /// <summary>
        /// Gets or sets the BytesDownloaded.
        /// </summary>
        public int BytesDownloaded
        {
            get
            {
                return this.bytesDownloaded;
            }

            set
            {
                this.bytesDownloaded = value;
            }
        }

        /// <summary>
        /// Gets or sets the TsDownloaded.
        /// </summary>
        public TimeSpan TsDownloaded
        {
            get
            {
                return this.tsDownloaded;
            }

            set
            {
                this.tsDownloaded = value;
            }
        }

        /// <summary>
        /// Gets or sets the packageDir.
        /// </summary>
        public string PackageDir
        {
            get
            {
                return this.packageDirField;
            }

            set
            {
                this.packageDirField = value;
            }
        }

        /// <summary>
        /// Gets or sets the site update element.
        /// </summary>
        public QueueSiteUpdateInfo[] Sites
        {
            // Sites and Updates are arrays that start null. Callers must check for null before
            // iterating.
            get
            {
                return this.sites;
            }

            set
            {
                this.sites = value;
            }
        }

        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        public string ProductCode
        {
            get
            {
                return this.productCodeField;
            }

            set
            {
                this.productCodeField = value;
            }
        }

        /// <summary>
        /// Gets or sets the line code element.
        /// </summary>
        public string LineCode
        {
            get
            {
                return this.lineCodeField;
            }

            set
            {
                this.lineCodeField = value;
            }
        }

        /// <summary>
        /// Gets or sets the extension.
        /// </summary>
        public string Extension
        {
            get
            {
                return this.extensionField;
            }

            set
            {
                this.extensionField = value;
            }
        }

        /// <summary>
        /// Gets or sets the product description.
        /// </summary>
        public string ProductDescription
        {
            get
            {
                return this.productDescriptionField;
            }

            set
            {
                this.productDescriptionField = value;
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string DescriptionHTML
        {
            get
            {
                return this.descriptionHTMLField;
            }

            set
            {
                this.descriptionHTMLField = value;
            }
        }

        /// <summary>
        /// Gets or sets the documentUrl.
        /// </summary>
        public string DocumentUrl
        {
            get
            {
                return this.documentUrlField;
            }

            set
            {
                this.documentUrlField = value;
            }
        }

        /// <summary>
        /// Gets or sets the releaseDate.
        /// </summary>
        public System.DateTime ReleaseDate
        {
            get
            {
                return this.releaseDateField;
            }

            set
            {
                this.releaseDateField = value;
            }
        }

        /// <summary>
        /// Gets or sets the sectionName.
        /// </summary>
        public string SectionName
        {
            get
            {
                return this.sectionNameField;
            }

            set
            {
                this.sectionNameField = value;
            }
        }

        /// <summary>
        /// Gets or sets the release code.
        /// </summary>
        public string ReleaseCode
        {
            get
            {
                return this.releaseCodeField;
            }

            set
            {
                this.releaseCodeField = value;
            }
        }

        /// <summary>
        /// Gets or sets the PackageType.
        /// </summary>
        public QueuePackageTypes PackageType
        {
            get
            {
                return this.packageTypeField;
            }

            set
            {
                this.packageTypeField = value;
            }
        }

        /// <summary>
        /// Gets or sets the page information element.
        /// </summary>
        public QueueUpdateInfo[] Updates
        {
            get
            {
                return this.updatesField;
            }

            set
            {
                this.updatesField = value;
            }
        }
    }
}
