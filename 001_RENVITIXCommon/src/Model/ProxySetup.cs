namespace RENVITIX.Common.Model
{
    using System;

    using RENVITIX.Common.Presenter;

    /// <summary>
    /// The proxy setup class.
    /// </summary>
    [Serializable]
    public class ProxySetup
    {
        /// <summary>
        /// The proxy set.
        /// </summary>
        private ProxySetType proxySet;

        /// <summary>
        /// The proxy address.
        /// </summary>
        private string proxyAddress;

        /// <summary>
        /// The proxy port.
        /// </summary>
        private int proxyPort;

        /// <summary>
        /// The proxy domain.
        /// </summary>
        private string proxyDomain;

        /// <summary>
        /// The proxy user.
        /// </summary>
        private string proxyUser;

        /// <summary>
        /// The proxy password.
        /// </summary>
        private string proxyPassword;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxySetup"/> class.
        /// </summary>
        public ProxySetup()
        {
            // Every string starts empty and the port starts at 0, so the getters never return null
            // until a caller sets null.
            this.ProxySet = ProxySetType.None;
            // The type is set through the property, so the change event fires. At this point no
            // handler can be attached yet, so it has no effect.
            this.proxyDomain = string.Empty;
            this.proxyUser = string.Empty;
            this.proxyPassword = string.Empty;
            this.proxyAddress = string.Empty;
            this.proxyPort = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxySetup"/> class.
        /// </summary>
        /// <param name="proxySetType">
        /// The proxy set type.
        /// </param>
        public ProxySetup(ProxySetType proxySetType)
        {
            this.ProxySet = proxySetType;
            this.proxyDomain = string.Empty;
            this.proxyUser = string.Empty;
            this.proxyPassword = string.Empty;
            this.proxyAddress = string.Empty;
            this.proxyPort = 0;
        }

        /// <summary>
        /// Raises the SOLROTIA model raise property changed event.
        /// </summary>
        public event EventHandler<SOLROTIAModelPropertyChangedEventArgs> SOLROTIAModelRaisePropertyChangedEvent;
        /// <summary>
        /// Gets or sets the proxy set.
        /// </summary>
        public ProxySetType ProxySet
        {
            get
            {
                return this.proxySet;
            }

            set
            {
                this.proxySet = value;
                // The event fires on every set, even when the value has not changed.
                this.OnSOLROTIAModelRaisePropertyChangedEvent(new SOLROTIAModelPropertyChangedEventArgs("ProxySet", value));
            }
        }

        /// <summary>
        /// Gets or sets the proxy address.
        /// </summary>
        public string ProxyAddress
        {
            get
            {
                return this.proxyAddress;
            }

            set
            {
                this.proxyAddress = value;
                this.OnSOLROTIAModelRaisePropertyChangedEvent(new SOLROTIAModelPropertyChangedEventArgs("ProxyAddress", value));
            }
        }

        /// <summary>
        /// Gets or sets the proxy port.
        /// </summary>
        public int ProxyPort
        {
            get
            {
                return this.proxyPort;
            }

            set
            {
                this.proxyPort = value;
                this.OnSOLROTIAModelRaisePropertyChangedEvent(new SOLROTIAModelPropertyChangedEventArgs("ProxyPort", value));
            }
        }

        /// <summary>
        /// Gets or sets the proxy domain.
        /// </summary>
        public string ProxyDomain
        {
            get
            {
                return this.proxyDomain;
            }

            set
            {
                this.proxyDomain = value;
                this.OnSOLROTIAModelRaisePropertyChangedEvent(new SOLROTIAModelPropertyChangedEventArgs("ProxyDomain", value));
            }
        }

        /// <summary>
        /// Gets or sets the proxy user.
        /// </summary>
        public string ProxyUser
        {
            get
            {
                return this.proxyUser;
            }

            set
            {
                this.proxyUser = value;
                this.OnSOLROTIAModelRaisePropertyChangedEvent(new SOLROTIAModelPropertyChangedEventArgs("ProxyUser", value));
            }
        }

        /// <summary>
        /// Gets or sets the proxy password.
        /// </summary>
        public string ProxyPassword
        {
            get
            {
                return this.proxyPassword;
            }

            set
            {
                this.proxyPassword = value;
                this.OnSOLROTIAModelRaisePropertyChangedEvent(new SOLROTIAModelPropertyChangedEventArgs("ProxyPassword", value));
            }
        }

        #region Protected Functions

        /// <summary>
        /// The on SOLROTIA model raise property changed event.
        /// this function invokes the respectfull handler and 
        /// raises the event.
        /// </summary>
        /// <param name="propertyChangedEvent">
        /// The property changed event.
        /// </param>
        protected virtual void OnSOLROTIAModelRaisePropertyChangedEvent(SOLROTIAModelPropertyChangedEventArgs propertyChangedEvent)
        {
            // The handler is copied to a local first, so a handler removed on another thread
            // between the check and the call does not cause a null invoke.
            var handler = this.SOLROTIAModelRaisePropertyChangedEvent;
            if (handler != null)
            {
                handler(this, propertyChangedEvent);
            }
        }

        #endregion
    }
}
