/*
 * Carries one message string as event data, given at construction and replaceable later through
 * the Message property.
 */
namespace RENVITIX.Common
{
    using System;

    public class SOLROTIAMessageChangedEventArgs : EventArgs
    {
        private string message;

        public SOLROTIAMessageChangedEventArgs(string messageParam)
        {
            // Stores the argument as given, including null, with no check.
            this.message = messageParam;
        }

        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }
    }
}
