using System;


using System.Xml.Serialization;
using System.Resources;
using System.Net.NetworkInformation;


using System.Windows.Forms;



namespace DUSConsole
{    
    /// <summary>
    /// Handlers get the raising object as source plus a MyEventArgs.
    /// </summary>
    public delegate void MyEventHandler(System.Object source, MyEventArgs e);

    /// <summary>
    /// Carries the Name of the control that raises the event.
    /// </summary>
    public class MyEventArgs : EventArgs
    {
        public MyEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
