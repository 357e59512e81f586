/*
 * Carries an integer status code, a list of result strings and an IsOnlyByte flag as EventArgs.
 * The constructor sets all three, and each can be changed later through its public setter.
 */
namespace RENVITIX.Common
{
    using System;
    using System.Collections.Generic;

    public class CustomEventArgs : EventArgs
    {
        public CustomEventArgs(int param_statusCode, List<string> param_result, bool param_isOnlyByte)
        {
            this.statusCode = param_statusCode;
            this.result = param_result;
            this.isOnlyByte = param_isOnlyByte;
        }

        private int statusCode;

        public int StatusCode
        {
            get { return this.statusCode; }
            set { this.statusCode = value; }
        }

        /// <summary>
        /// The constructor replaces this empty list with its argument, so Result is null if the
        /// caller passes null.
        /// </summary>
        private List<string> result = new List<string>();

        public List<string> Result
        {
            get { return this.result; }
            set { this.result = value; }
        }

        private bool isOnlyByte;

        public bool IsOnlyByte
        {
            get { return this.isOnlyByte; }
            set { this.isOnlyByte = value; }
        }
    }
}
