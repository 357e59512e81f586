namespace RENVITIX.Common.Model
{
    using System;

    /// <summary>
    /// The Download class.
    /// </summary>
    [Serializable]
    public class Download
    {
        /// <summary>
        /// A string for the last error encountered.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Initializes a new instance of the Download class.
        /// </summary>
        public Download()
        {
        }

        /// <summary>
        /// Gets or sets the last error.
        /// </summary>
        public string LastError
        {
            // Plain data holder for one download entry, with no checks on any property. Progress,
            // CompletedBytes and TransferedBytes are not kept consistent by this class.
            get
            {
                return this.lastError;
            }

            set
            {
                this.lastError = value;
            }
        }

        /// <summary>
        /// Gets or sets the guid job.
        /// </summary>
        public System.Guid GuidJob
        {
            get
            {
                // GuidJob is stored in the field named guidRow; the two names refer to the same
                // value.
                return this.guidRow;
            }

            set
            {
                this.guidRow = value;
            }
        }

        /// <summary>
        /// Gets or sets the file size.
        /// </summary>
        public long FileSize
        {
            get
            {
                return this.fileSize;
            }

            set
            {
                this.fileSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the file local path.
        /// </summary>
        public string FileLocalPath
        {
            get
            {
                return this.fileLocalPath;
            }

            set
            {
                this.fileLocalPath = value;
            }
        }

        /// <summary>
        /// Gets or sets the file remote path.
        /// </summary>
        public string FileRemotePath
        {
            get
            {
                return this.fileRemotePath;
            }

            set
            {
                this.fileRemotePath = value;
            }
        }

        /// <summary>
        /// Gets or sets the completed bytes.
        /// </summary>
        public long CompletedBytes
        {
            get
            {
                return this.completedBytes;
            }

            set
            {
                this.completedBytes = value;
            }
        }

        /// <summary>
        /// Gets or sets the transfered bytes.
        /// </summary>
        public long TransferedBytes
        {
            get
            {
                return this.transferedBytes;
            }

            set
            {
                this.transferedBytes = value;
            }
        }

        /// <summary>
        /// Gets or sets the progress.
        /// </summary>
        public double Progress
        {
            get
            {
                return this.progress;
            }

            set
            {
                this.progress = value;
            }
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public string State
        {
            get
            {
                return this.state;
            }

            set
            {
                this.state = value;
            }
        }

        /// <summary>
        /// Gets or sets the status message.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return this.statusMessage;
            }

            set
            {
                this.statusMessage = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the object is working.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                return this.isWorking;
            }

            set
            {
                this.isWorking = value;
            }
        }

        /// <summary>
        /// Gets or sets the file full name local path.
        /// </summary>
        public string FileFullNameLocalPath
        {
            get
            {
                return this.fileFullNameLocalPath;
            }

            set
            {
                this.fileFullNameLocalPath = value;
            }
        }

        /// <summary>
        /// Gets or sets the product description.
        /// </summary>
        public string ProductDescription
        {
            get
            {
                return this.productDescription;
            }

            set
            {
                this.productDescription = value;
            }
        }

        /// <summary>
        /// Gets or sets the section name.
        /// </summary>
        public string SectionName
        {
            get
            {
                return this.sectionName;
            }

            set
            {
                this.sectionName = value;
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.description = value;
            }
        }

        /// <summary>
        /// GUID for the row.
        /// </summary>
        private Guid guidRow;

        /// <summary>
        /// Long for the file size.
        /// </summary>
        private long fileSize;

        /// <summary>
        /// String for the file local path.
        /// </summary>
        private string fileLocalPath;

        /// <summary>
        /// String for the file remote path.
        /// </summary>
        private string fileRemotePath;

        /// <summary>
        /// Long for the completed bytes.
        /// </summary>
        private long completedBytes;

        /// <summary>
        /// Long for the transfered bytes.
        /// </summary>
        private long transferedBytes;

        /// <summary>
        /// Double for the current progress.
        /// </summary>
        private double progress;

        /// <summary>
        /// Primitive with the state value.
        /// </summary>
        private string state;

        /// <summary>
        /// String for the status message.
        /// </summary>
        private string statusMessage;

        /// <summary>
        /// Bool value if the object is still working.
        /// </summary>
        private bool isWorking;

        /// <summary>
        /// String for the file FullNameLocalPath.
        /// </summary>
        private string fileFullNameLocalPath;

        /// <summary>
        /// String for the product description of the package/section.
        /// </summary>
        private string productDescription;

        /// <summary>
        /// String for the section name of the package/section.
        /// </summary>
        private string sectionName;

        /// <summary>
        /// String for the description of the package/section.
        /// </summary>
        private string description;
    }
}
