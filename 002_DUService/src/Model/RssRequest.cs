/*
 * Carries five values for a request (customer, product and line codes, an extension string and a
 * last-request time) as plain read/write properties over private fields, with no validation,
 * defaults or logic of its own.
 */
using System;

namespace DUService.Model
{
    public class RssRequest
    {
        private string customerCode;
        private string productCode;
        private string lineCode;
        private string extension;
        /// <summary>
        /// Until set, this holds DateTime.MinValue, while the string fields stay null.
        /// </summary>
        private DateTime lastRequest;

        public DateTime LastRequest
        {
            get { return lastRequest; }
            set { lastRequest = value; }
        }

        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }

        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }

        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }

        public string CustomerCode
        {
            get { return customerCode; }
            set { customerCode = value; }
        }
    }
}
