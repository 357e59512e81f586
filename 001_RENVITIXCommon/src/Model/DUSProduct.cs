namespace RENVITIX.Common.Model
{
    /// <summary>
    /// Carries no Serializable attribute, unlike QueueUpdateInfo, so binary serialization of this
    /// type would fail.
    /// </summary>
    public class DUSProduct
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

    }
}
