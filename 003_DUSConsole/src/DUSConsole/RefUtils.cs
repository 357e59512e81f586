using System;


using System.Xml.Serialization;
using System.Resources;
using System.Net.NetworkInformation;

using DUS.Console.Control;
using DUS.Console.Runtime.Security.Cryptography;

using System.Windows.Forms;



namespace DUSConsole
{    
    /// <summary>
    /// Handlers get the raising object as source plus a MyEventArgs.
    /// </summary>
    public delegate void MyEventHandler(System.Object source, MyEventArgs e);
}
