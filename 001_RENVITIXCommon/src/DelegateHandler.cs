/*
 * Declares three event-handler delegate types, each pairing an object sender with its own
 * event-arguments class.
 */
using System;

namespace RENVITIX.Common
{
    public delegate void SOLROTIAMessageChangedHandler(Object sender, SOLROTIAMessageChangedEventArgs e);

    public delegate void SOLROTIA_MethodExecute_Handler(Object sender, SOLROTIA_MethodExecute_EventArgs e);

    public delegate void SOLROTIA_ToolStripItemClicked_Handler(Object sender, SOLROTIA_ToolStripItemClicked_EventArgs e);
}
