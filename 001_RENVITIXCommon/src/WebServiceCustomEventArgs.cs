/*
 * EventArgs carrying two status message strings (one without details), finished, error and IsCHW
 * flags, and a byte array result. All are taken from the constructor and stay writable afterwards.
 */
namespace RENVITIX.Common
{
    using System;

    public class WebServiceCustomEventArgs : EventArgs
    {
        public WebServiceCustomEventArgs(string param_statusMessageWithNoDetails, string param_statusMessage, bool param_isFinished, bool param_isError, bool param_isCHW,  byte[] param_result)
        {
            this.statusMessageWithNoDetails = param_statusMessageWithNoDetails;
            this.statusMessage = param_statusMessage;
            this.isFinished = param_isFinished;
            this.isError = param_isError;
            this.isCHW = param_isCHW;
            // The byte array is stored by reference, not copied, so later changes the caller makes
            // to it show through Result. Nothing checks it for null.
            this.result = param_result;
        }

        private string statusMessageWithNoDetails;

        public string StatusMessageWithNoDetails
        {
            get { return this.statusMessageWithNoDetails; }
            set { this.statusMessageWithNoDetails = value; }
        }

        private string statusMessage;

        public string StatusMessage
        {
            get { return this.statusMessage; }
            set { this.statusMessage = value; }
        }

        /// <summary>
        /// Nothing here ties IsFinished and IsError together, so any combination of the two flags
        /// can be set.
        /// </summary>
        private bool isFinished;

        public bool IsFinished
        {
            get { return this.isFinished; }
            set { this.isFinished = value; }
        }

        private bool isError;

        public bool IsError
        {
            get { return this.isError; }
            set { this.isError = value; }
        }

        private bool isCHW;

        public bool IsCHW
        {
            get { return this.isCHW; }
            set { this.isCHW = value; }
        }

        private byte[] result;

        public byte[] Result
        {
            get { return this.result; }
            set { this.result = value; }
        }
    }
}
