namespace RENVITIX.Common.Model
{
    /// <summary>
    /// Repeats every field of DUSProduct rather than inheriting from it, so a field added to one
    /// must be added to the other by hand.
    /// </summary>
    public class DUSProductExt
    {

        /// <summary>
        /// ID cliente HD
        /// </summary>
        public string CustomerCode { get; set; }

        public string Brand { get; set; }

        public string ProductCode { get; set; }

        public string LineCode { get; set; }

        public string Extension { get; set; }
        /// <summary>
        /// informazioni dall'UDR relative all'associazione LST-Prodotto
        /// </summary>
        public string NumProduct { get; set; }
        /// <summary>
        /// package directory
        /// </summary>
        public string PackageDir { get; set; }
        /// <summary>
        /// local File Name
        /// </summary>
        public string LocalFileNameJob { get; set; }

    }
}
