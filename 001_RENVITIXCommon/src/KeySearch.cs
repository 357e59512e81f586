/*
 * A mutable property bag describing one file: product, module, Version release, name, size, local
 * and remote paths, and two byte counters. It holds no logic. Each property is a plain get/set
 * over its own private field, so no value is checked or kept consistent with another.
 */
namespace RENVITIX.Common
{
    using System;

    public class KeySearch
    {
        private string product;

        public string Product
        {
            get { return this.product; }
            set { this.product = value; }
        }

        private string module;

        public string Module
        {
            get { return this.module; }
            set { this.module = value; }
        }

        /// <summary>
        /// Release is null until it is set, since Version is a reference type.
        /// </summary>
        private Version release;

        public Version Release
        {
            get { return this.release; }
            set { this.release = value; }
        }

        private string fileName;

        public string FileName
        {
            get { return this.fileName; }
            set { this.fileName = value; }
        }

        /// <summary>
        /// The size and both counters are decimal and start at 0. Nothing here keeps CompletedBytes
        /// or TransferedBytes within FileSize.
        /// </summary>
        private decimal fileSize;

        public decimal FileSize
        {
            get { return this.fileSize; }
            set { this.fileSize = value; }
        }

        private string fileLocalPath;

        public string FileLocalPath
        {
            get { return this.fileLocalPath; }
            set { this.fileLocalPath = value; }
        }

        private string fileRemotePath;

        public string FileRemotePath
        {
            get { return this.fileRemotePath; }
            set { this.fileRemotePath = value; }
        }

        private decimal completedBytes;

        public decimal CompletedBytes
        {
            get { return this.completedBytes; }
            set { this.completedBytes = value; }
        }

        private decimal transferedBytes;

        public decimal TransferedBytes
        {
            get { return this.transferedBytes; }
            set { this.transferedBytes = value; }
        }
    }
}
