/*
 * Raises a COM-visible OnDone event whenever notification.txt in the DaShare folder changes. The
 * constructor gets the DaShare path from a new Communication object and starts a FileSystemWatcher
 * on that folder. Each Changed notification reads the file, takes line one as status and line two
 * as message, and fires OnDone to sinks connected through IEvents. Errors are caught and appended
 * to DUSConsole.Events.txt in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;


namespace DUSConsole.COM
{
    [Guid("EAA4976A-45C3-4BC5-D910-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IEvents
    {
        /// <summary>
        /// Sinks are matched by name: the OnDone event on Events maps to this method, dispatch id
        /// 1.
        /// </summary>
        [DispId(1)]
        void OnDone(string status, string message);
    }   

    [ComVisible(false)]
    public delegate void OnDoneEventHandler(string status, string message);

    [Guid("EAA4976A-45C3-4BC5-D911-E474F4C3C831"),
    ClassInterface(ClassInterfaceType.None),
    ComSourceInterfaces(typeof(IEvents)),
    ProgId("DUSConsole.Events"),
    ComVisible(true)]
    public class Events
    {
        #region Variabili

        /// <summary>
        /// Held in a field so the watcher lives as long as the Events object.
        /// </summary>
        private FileSystemWatcher watcherManifest;
        private string pathWatcherManifest;

        #endregion

        /// <summary>
        /// This event is raised when a Done! notification is sent to the client
        /// </summary>
        public event OnDoneEventHandler OnDone;

        /// <summary>
        /// If GetDaShare or setting Path fails, the error is logged and the object exists without a
        /// running watcher, so OnDone never fires.
        /// </summary>
        public Events()
        {
            try
            {
                pathWatcherManifest = new Communication().GetDaShare();

                watcherManifest = new FileSystemWatcher();

                watcherManifest.IncludeSubdirectories = false;
                watcherManifest.Path = pathWatcherManifest;

                watcherManifest.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

                watcherManifest.Filter = "notification.txt";

                watcherManifest.Changed += new FileSystemEventHandler(watcherManifest_Changed);

                // Start watching...
                watcherManifest.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "DUSConsole.Events.txt"), DateTime.Now.ToLongDateString() + " ERROR Events: " + ex.Message + Environment.NewLine);
            }
        }

        private void watcherManifest_Changed(Object sender, FileSystemEventArgs e)
        {
            // atteso notification.txt 
            //      riga 1 : status
            //      riga 2 : message 

            try
            {
                // Example: lines "OK" and "Done" give status OK and message Done. An empty file
                // gives two empty strings, and lines past the second are ignored.
                string[] lines = File.ReadAllLines(e.FullPath);

                string status = string.Empty;
                string message = string.Empty;

                if(lines.Length >= 1)
                {
                     status = lines[0];
                }

                if(lines.Length >= 2)
                {
                    message = lines[1];
                }

                FireOnDone(status, message);
            }
            catch(Exception ex)
            {
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "DUSConsole.Events.txt"), DateTime.Now.ToLongDateString() + " ERROR watcherManifest_Changed: " + ex.Message + Environment.NewLine); }
                catch {} 
            }    
        }

        private void FireOnDone(string status, string message)
        {
            // Copying to a local stops an unsubscribe on another thread, between the null check
            // and the call, from causing a NullReferenceException.
            OnDoneEventHandler onDone = OnDone;
            if (onDone != null) onDone(status, message);
        }

        private void InvokeMethod(string methodName, List<object> args)
        {
            GetType().GetMethod(methodName).Invoke(this, args.ToArray());
        }

        public void Initialize()
        {
            //Do nothing
        }
    }
}
