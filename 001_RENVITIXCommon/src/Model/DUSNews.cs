namespace RENVITIX.Common.Model
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// The dus news scheduler schema.
    /// </summary>
    [XmlRoot(ElementName = "DUSNewsScheduler")]
    [Serializable]
    public class DUSNewsScheduler
    {
        /// <summary>
        /// Gets or sets the refresh time minutes.
        /// </summary>
        [XmlElement(ElementName = "RefreshTimeMinutes")]
        public int RefreshTimeMinutes { get; set; }
    }

    /// <summary>
    /// The dus news custom schema.
    /// </summary>
    [XmlRoot(ElementName = "DUSNewsCustom")]
    [Serializable]
    public class DUSNewsCustom
    {
        /// <summary>
        /// Gets or sets the feed title.
        /// </summary>
        [XmlElement(ElementName = "FeedTitle")]
        public string FeedTitle { get; set; }

        /// <summary>
        /// Gets or sets the feed uRL.
        /// </summary>
        [XmlElement(ElementName = "FeedUrl")]
        public string FeedUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is enabled.
        /// </summary>
        [XmlElement(ElementName = "IsEnabled")]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the users disabled.
        /// </summary>
        [XmlElement(ElementName = "UsersDisabled")]
        public UsersDisabled UsersDisabled { get; set; }
    }

    /// <summary>
    /// The dus news custoom collection schema.
    /// </summary>
    [XmlRoot(ElementName = "DUSNewsCustoms")]
    [Serializable]
    public class DUSNewsCustoms
    {
        /// <summary>
        /// Gets or sets the dUS news custom.
        /// </summary>
        [XmlElement(ElementName = "DUSNewsCustom")]
        public List<DUSNewsCustom> DUSNewsCustom { get; set; }
    }

    /// <summary>
    /// The dus news product schema.
    /// </summary>
    [XmlRoot(ElementName = "DUSNewsProduct")]
    [Serializable]
    public class DUSNewsProduct
    {
        /// <summary>
        /// Gets or sets the customer code.
        /// </summary>
        [XmlElement(ElementName = "CustomerCode")]
        public string CustomerCode { get; set; }

        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        [XmlElement(ElementName = "ProductCode")]
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets the line code.
        /// </summary>
        [XmlElement(ElementName = "LineCode")]
        public string LineCode { get; set; }

        /// <summary>
        /// Gets or sets the extension.
        /// </summary>
        [XmlElement(ElementName = "Extension")]
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets the product description.
        /// </summary>
        [XmlElement(ElementName = "ProductDescription")]
        public string ProductDescription { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is feed.
        /// </summary>
        [XmlElement(ElementName = "IsFeed")]
        public bool IsFeed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is pill.
        /// </summary>
        [XmlElement(ElementName = "IsPill")]
        public bool IsPill { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is enabled.
        /// </summary>
        [XmlElement(ElementName = "IsEnabled")]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the users disabled.
        /// </summary>
        [XmlElement(ElementName = "UsersDisabled")]
        public UsersDisabled UsersDisabled { get; set; }

        /// <summary>
        /// Gets or sets the brand.
        /// </summary>
        [XmlElement(ElementName = "Brand")]
        public string Brand { get; set; }
    }

    /// <summary>
    /// The users disabled schema.
    /// </summary>
    [XmlRoot(ElementName = "UsersDisabled")]
    [Serializable]
    public class UsersDisabled
    {
        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        [XmlElement(ElementName = "User")]
        public List<string> User { get; set; }    
    }

    /// <summary>
    /// The dus news products schema.
    /// </summary>
    [XmlRoot(ElementName = "DUSNewsProducts")]
    [Serializable]
    public class DUSNewsProducts
    {
        /// <summary>
        /// Gets or sets the dUS news product.
        /// </summary>
        [XmlElement(ElementName = "DUSNewsProduct")]
        public List<DUSNewsProduct> DUSNewsProduct { get; set; }

        /// <summary>
        /// Gets or sets the max age days.
        /// </summary>
        [XmlAttribute(AttributeName = "MaxAgeDays")]
        public int MaxAgeDays { get; set; }
    }

    /// <summary>
    /// The dus news schema.
    /// </summary>
    [XmlRoot(ElementName = "DUSNews")]
    [Serializable]
    public class DUSNews
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DUSNews"/> class.
        /// </summary>
        public DUSNews()
        {
            // The child objects are created here so that a new DUSNews is never missing a
            // scheduler, customs or products object, even when these elements are absent from XML.
            this.DUSNewsScheduler = new DUSNewsScheduler();
            this.DUSNewsCustoms = new DUSNewsCustoms();
            this.DUSNewsProducts = new DUSNewsProducts();
          
            // default value
            this.DUSNewsScheduler.RefreshTimeMinutes = 15;
            // Defaults are 15 minutes for refresh and 15 days for MaxAgeDays. When the XML
            // supplies these values, they override the defaults.
            this.DUSNewsProducts.MaxAgeDays = 15;
        }

        /// <summary>
        /// Gets or sets the dUS news scheduler.
        /// </summary>
        [XmlElement(ElementName = "DUSNewsScheduler")]
        public DUSNewsScheduler DUSNewsScheduler { get; set; }

        /// <summary>
        /// Gets or sets the dUS news customs.
        /// </summary>
        [XmlElement(ElementName = "DUSNewsCustoms")]
        public DUSNewsCustoms DUSNewsCustoms { get; set; }

        /// <summary>
        /// Gets or sets the dUS news products.
        /// </summary>
        [XmlElement(ElementName = "DUSNewsProducts")]
        public DUSNewsProducts DUSNewsProducts { get; set; }
    }
}
