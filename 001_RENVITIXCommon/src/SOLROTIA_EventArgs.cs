/*
 * Two EventArgs types for Windows Forms event relays. One wraps a ToolStripItemClickedEventArgs
 * together with the sending object and an extra value; the other carries a command string with a
 * sender and a value. Both only store what the constructor receives and expose it through
 * read/write properties.
 */
namespace RENVITIX.Common
{
    using System;
    using System.Windows.Forms;

    public class SOLROTIA_ToolStripItemClicked_EventArgs : EventArgs
    {
        public SOLROTIA_ToolStripItemClicked_EventArgs(ToolStripItemClickedEventArgs eParam, object senderClassParam, object valueParam)
        {
            this.value = valueParam;
            this.solrotiaToolStripItem = eParam;
            this.senderClass = senderClassParam;
        }

        private object value;

        public object Value
        {
            get { return this.value; }
            // The field is named value, so the setter writes this.value to tell the field apart
            // from the setter's implicit value parameter.
            set { this.value = value; }
        }

        private ToolStripItemClickedEventArgs solrotiaToolStripItem;

        public ToolStripItemClickedEventArgs SOLROTIAToolStripItem
        {
            get { return this.solrotiaToolStripItem; }
            set { this.solrotiaToolStripItem = value; }
        }

        private object senderClass;

        public object SenderClass
        {
            get { return this.senderClass; }
            set { this.senderClass = value; }
        }
    }

    public class SOLROTIA_MethodExecute_EventArgs : EventArgs
    {
        public SOLROTIA_MethodExecute_EventArgs(object senderClassParam, string commandParam, object valueParam)
        {
            this.senderClass = senderClassParam;
            this.command = commandParam;
            this.valueCommand = valueParam;
        }

        private string command;

        public string Command
        {
            get { return this.command; }
            set { this.command = value; }
        }

        private object valueCommand;

        /// <summary>
        /// The property is exposed as Value although its backing field is valueCommand, which
        /// matches the property name of the click variant.
        /// </summary>
        public object Value
        {
            get { return this.valueCommand; }
            set { this.valueCommand = value; }
        }

        private object senderClass;

        public object SenderClass
        {
            get { return this.senderClass; }
            set { this.senderClass = value; }
        }
    }
}
