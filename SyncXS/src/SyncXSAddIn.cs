using System;
using Bentley.MicroStation;
using Bentley.MicroStation.InteropServices;

namespace Bentley.SyncXS
{
  /// <summary>
  /// The add-in the host loads; its key-in opens the SyncXS form.
  /// </summary>
  [AddIn(MdlTaskID = "SyncXS", KeyinTree = "SyncXS.commands.xml")]
  public sealed class SyncXSAddIn : AddIn
  {
    public static SyncXSAddIn MyAddin = null;
    // The sections of the source model, rebuilt on each Process.
    public static CrossSections XSList_Source = new CrossSections();

    private SyncXSAddIn(IntPtr mdlDesc) : base(mdlDesc)
    {
      MyAddin = this;
    }

    public static SyncXSForm MainForm
    {
      get { return SyncXSForm.mainDialog; }
    }

    public static Bentley.Interop.MicroStationDGN.Application ComApp
    {
      get { return Utilities.ComApp; }
    }

    protected override int Run(string[] commandLine)
    {
      return 0;
    }

    /// <summary>
    /// Key-in SYNCXS SHOW.
    /// </summary>
    public static void ShowForm(string unparsed)
    {
      SyncXSForm.ShowForm(MyAddin);
    }
  }
}
