/*
 * Plain data holder for a product's brand, product, line and extension codes, plus a last
 * keep-alive time and an interval in seconds.
 */
using System;

namespace RENVITIX.Common.Model
{
    public class DUSLockProduct
    {

        public string Brand { get; set; }

        public string ProductCode { get; set; }

        public string LineCode { get; set; }

        public string Extension { get; set; }

        public DateTime LastKeepAlive { get; set; }

        /// <summary>
        /// Whole seconds with no range check, so zero or negative values are accepted.
        /// </summary>
        public Int32 KeepAliveIntervalSeconds { get; set; }


    }
}
