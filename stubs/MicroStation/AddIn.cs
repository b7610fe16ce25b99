// Stand-in for the CAD host's add-in framework: the AddIn base class and its attribute, the
// COM application accessor and the Windows Forms adapter. Only the members the add-ins call.
using System;
using System.Windows.Forms;

namespace Bentley.MicroStation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
        public string KeyinTree { get; set; }
        public string Password { get; set; }
    }

    public abstract class AddIn
    {
        public class ReloadEventArgs : EventArgs { }
        public class UnloadedEventArgs : EventArgs { }
        public class UnloadingEventArgs : EventArgs { }

        public class ModelChangedEventArgs : EventArgs
        {
            public enum ChangeType { Activated }
            public ChangeType Change { get; internal set; }
        }

        public class NewDesignFileEventArgs : EventArgs
        {
            public enum When { Before, After }
            public When WhenCode { get; internal set; }
        }

        public delegate void ReloadEventHandler(AddIn sender, ReloadEventArgs eventArgs);
        public delegate void UnloadedEventHandler(AddIn sender, UnloadedEventArgs eventArgs);
        public delegate void ModelChangedEventHandler(AddIn sender, ModelChangedEventArgs eventArgs);
        public delegate void NewDesignFileEventHandler(AddIn sender, NewDesignFileEventArgs eventArgs);

        public event ReloadEventHandler ReloadEvent;
        public event UnloadedEventHandler UnloadedEvent;
        public event ModelChangedEventHandler ModelChangedEvent;
        public event NewDesignFileEventHandler NewDesignFileEvent;

        protected AddIn(IntPtr mdlDesc)
        {
        }

        protected abstract int Run(string[] commandLine);

        protected virtual void OnUnloading(UnloadingEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Run is called from here only by AddInHost.Load.
        /// </summary>
        internal int HostRun(string[] commandLine)
        {
            return Run(commandLine);
        }

        internal void RaiseModelActivated()
        {
            if (ModelChangedEvent != null)
            {
                ModelChangedEvent(this, new ModelChangedEventArgs { Change = ModelChangedEventArgs.ChangeType.Activated });
            }
        }

        internal void RaiseNewDesignFile(NewDesignFileEventArgs.When whenCode)
        {
            if (NewDesignFileEvent != null)
            {
                NewDesignFileEvent(this, new NewDesignFileEventArgs { WhenCode = whenCode });
            }
        }
    }
}

namespace Bentley.MicroStation.InteropServices
{
    public static class Utilities
    {
        private static Bentley.Interop.MicroStationDGN.Application s_comApp = new Bentley.Interop.MicroStationDGN.Application();

        public static Bentley.Interop.MicroStationDGN.Application ComApp
        {
            // This is one object made when the class is first used, not a handle on a running host
            // as the host's ComApp is. Every add-in and the key-in dispatcher share it.
            get { return s_comApp; }
        }
    }
}

namespace Bentley.MicroStation.WinForms
{
    /// <summary>
    /// A plain form; the host keeps no list of attached forms.
    /// </summary>
    public class Adapter : Form
    {
        public void AttachAsTopLevelForm(AddIn addIn, bool persistent)
        {
        }

        public void DetachFromMicroStation()
        {
        }
    }
}
