/*
 * A MicroStation add-in dialog copies graphics on chosen levels from the cross sections of a
 * source model into the matching cross sections of the active target model. When the form is shown
 * it subscribes to add-in events and fills the source-model list. Choosing a source model fills
 * the level list, and Process checks the input and then runs ProcessSections2. That method
 * activates the source model and discovers its sections into the shared SyncXSAddIn.XSList_Source,
 * activates the target and discovers its sections, then pairs sections by internal station and
 * copies and moves each element. blnMyChange is raised while the code switches models itself, and
 * WriteLog records every step in a dated log file beside the design file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Bentley.MicroStation.InteropServices;
using Bentley.Interop.MicroStationDGN;
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;
using Bentley.MicroStation.WinForms;
using Bentley.InRoads.Sdk;
using Bentley.InRoads.Sdk.CrossSection;
using Bentley.InRoads.Sdk.Common;

namespace Bentley.SyncXS
{
  /// <summary>
  /// Summary description for SyncXSForm.
  /// </summary>
  public class SyncXSForm : Bentley.MicroStation.WinForms.Adapter
  {
    public const int SUCCESS = 0;
    private System.Windows.Forms.ToolTip toolTip1;
    private System.Windows.Forms.Label label3;

    private System.Windows.Forms.Button btnProcess;
    public ComboBox cboSourceModel;
    private System.Windows.Forms.CheckedListBox chlLevels;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private Label lblTargetModel;
    private CheckBox chkExpandSearchRange;
    private Label lblHorizontally;
    private Label lblVertically;
    private TextBox txtExpandHorizontally;
    private TextBox txtExpandVertically;
    private ComboBox cboXSList;
    /// <summary>
    /// Set by ShowForm to the add-in that opened the dialog, after the form is shown.
    /// </summary>
    public Bentley.MicroStation.AddIn mAddIn;

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.btnProcess = new System.Windows.Forms.Button();
      this.cboSourceModel = new System.Windows.Forms.ComboBox();
      this.label3 = new System.Windows.Forms.Label();
      this.chlLevels = new System.Windows.Forms.CheckedListBox();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.lblTargetModel = new System.Windows.Forms.Label();
      this.chkExpandSearchRange = new System.Windows.Forms.CheckBox();
      this.lblHorizontally = new System.Windows.Forms.Label();
      this.lblVertically = new System.Windows.Forms.Label();
      this.txtExpandHorizontally = new System.Windows.Forms.TextBox();
      this.txtExpandVertically = new System.Windows.Forms.TextBox();
      this.cboXSList = new System.Windows.Forms.ComboBox();
      this.SuspendLayout();
      // 
      // btnProcess
      // 
      this.btnProcess.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnProcess.Location = new System.Drawing.Point(143, 313);
      this.btnProcess.Name = "btnProcess";
      this.btnProcess.Size = new System.Drawing.Size(132, 23);
      this.btnProcess.TabIndex = 5;
      this.btnProcess.Text = "Process";
      this.toolTip1.SetToolTip(this.btnProcess, "Generate Requested Output");
      this.btnProcess.UseVisualStyleBackColor = true;
      this.btnProcess.Click += new System.EventHandler(this.btnProcess_Click);
      // 
      // cboSourceModel
      // 
      this.cboSourceModel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.cboSourceModel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cboSourceModel.FormattingEnabled = true;
      this.cboSourceModel.Location = new System.Drawing.Point(111, 12);
      this.cboSourceModel.Name = "cboSourceModel";
      this.cboSourceModel.Size = new System.Drawing.Size(164, 21);
      this.cboSourceModel.TabIndex = 0;
      this.cboSourceModel.SelectedIndexChanged += new System.EventHandler(this.cboSourceModel_SelectedIndexChanged);
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(12, 12);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(93, 18);
      this.label3.TabIndex = 13;
      this.label3.Text = "Source Model:";
      this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // chlLevels
      // 
      this.chlLevels.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.chlLevels.CheckOnClick = true;
      this.chlLevels.FormattingEnabled = true;
      this.chlLevels.IntegralHeight = false;
      this.chlLevels.Location = new System.Drawing.Point(12, 84);
      this.chlLevels.Name = "chlLevels";
      this.chlLevels.Size = new System.Drawing.Size(263, 137);
      this.chlLevels.TabIndex = 1;
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(12, 63);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(202, 18);
      this.label1.TabIndex = 13;
      this.label1.Text = "Source Model Levels to Sync:";
      this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(14, 39);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(93, 18);
      this.label2.TabIndex = 13;
      this.label2.Text = "Target Model:";
      this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // lblTargetModel
      // 
      this.lblTargetModel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.lblTargetModel.Location = new System.Drawing.Point(108, 36);
      this.lblTargetModel.Name = "lblTargetModel";
      this.lblTargetModel.Size = new System.Drawing.Size(167, 18);
      this.lblTargetModel.TabIndex = 13;
      this.lblTargetModel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // chkExpandSearchRange
      // 
      this.chkExpandSearchRange.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.chkExpandSearchRange.AutoSize = true;
      this.chkExpandSearchRange.Location = new System.Drawing.Point(15, 234);
      this.chkExpandSearchRange.Name = "chkExpandSearchRange";
      this.chkExpandSearchRange.Size = new System.Drawing.Size(134, 17);
      this.chkExpandSearchRange.TabIndex = 2;
      this.chkExpandSearchRange.Text = "Expand Search Range";
      this.chkExpandSearchRange.UseVisualStyleBackColor = true;
      this.chkExpandSearchRange.CheckedChanged += new System.EventHandler(this.chkExpandSearchRange_CheckedChanged);
      // 
      // lblHorizontally
      // 
      this.lblHorizontally.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.lblHorizontally.Enabled = false;
      this.lblHorizontally.Location = new System.Drawing.Point(33, 254);
      this.lblHorizontally.Name = "lblHorizontally";
      this.lblHorizontally.Size = new System.Drawing.Size(93, 18);
      this.lblHorizontally.TabIndex = 13;
      this.lblHorizontally.Text = "Horizontally:";
      this.lblHorizontally.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // lblVertically
      // 
      this.lblVertically.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.lblVertically.Enabled = false;
      this.lblVertically.Location = new System.Drawing.Point(33, 280);
      this.lblVertically.Name = "lblVertically";
      this.lblVertically.Size = new System.Drawing.Size(93, 18);
      this.lblVertically.TabIndex = 13;
      this.lblVertically.Text = "Vertically:";
      this.lblVertically.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // txtExpandHorizontally
      // 
      this.txtExpandHorizontally.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.txtExpandHorizontally.Enabled = false;
      this.txtExpandHorizontally.Location = new System.Drawing.Point(132, 254);
      this.txtExpandHorizontally.Name = "txtExpandHorizontally";
      this.txtExpandHorizontally.Size = new System.Drawing.Size(52, 20);
      this.txtExpandHorizontally.TabIndex = 3;
      this.txtExpandHorizontally.Leave += new System.EventHandler(this.txtExpandHorizontally_Leave);
      // 
      // txtExpandVertically
      // 
      this.txtExpandVertically.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.txtExpandVertically.Enabled = false;
      this.txtExpandVertically.Location = new System.Drawing.Point(132, 280);
      this.txtExpandVertically.Name = "txtExpandVertically";
      this.txtExpandVertically.Size = new System.Drawing.Size(52, 20);
      this.txtExpandVertically.TabIndex = 4;
      this.txtExpandVertically.Leave += new System.EventHandler(this.txtExpandVertically_Leave);
      // 
      // cboXSList
      // 
      this.cboXSList.FormattingEnabled = true;
      this.cboXSList.Location = new System.Drawing.Point(113, 57);
      this.cboXSList.Name = "cboXSList";
      this.cboXSList.Size = new System.Drawing.Size(162, 21);
      this.cboXSList.TabIndex = 14;
      this.cboXSList.Visible = false;
      // 
      // SyncXSForm
      // 
      this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.BackColor = System.Drawing.SystemColors.Control;
      this.ClientSize = new System.Drawing.Size(287, 350);
      this.Controls.Add(this.cboXSList);
      this.Controls.Add(this.txtExpandVertically);
      this.Controls.Add(this.txtExpandHorizontally);
      this.Controls.Add(this.chkExpandSearchRange);
      this.Controls.Add(this.chlLevels);
      this.Controls.Add(this.btnProcess);
      this.Controls.Add(this.cboSourceModel);
      this.Controls.Add(this.lblTargetModel);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.lblVertically);
      this.Controls.Add(this.lblHorizontally);
      this.Controls.Add(this.label3);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(303, 388);
      this.Name = "SyncXSForm";
      this.Text = "Synchronize Cross Section Graphics";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SyncXSForm_FormClosing);
      this.Shown += new System.EventHandler(this.SyncXSForm_Shown);
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion

    /// <summary>
    /// The one shared dialog instance; ShowForm builds a new one whenever this is null or disposed,
    /// and CloseForm sets it back to null.
    /// </summary>
    public static SyncXSForm mainDialog = null;
    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// Static lock so that concurrent WriteLog calls do not interleave their appends to the same
    /// log file.
    /// </summary>
    private static readonly object _syncObject = new object();
    /// <summary>
    /// True while processing activates the source and target models itself, so ModelChangedHandler
    /// ignores those activations instead of rebuilding the lists and target during a run.
    /// </summary>
    private bool blnMyChange = false;
    /// <summary>
    /// Null while "&lt;Select&gt;" is chosen; btnProcess_Click refuses to run in that state.
    /// </summary>
    private ModelReference _SourceModel = null;
    /// <summary>
    /// The model that copies go into: the model active when the form was shown, or the one the user
    /// last activated.
    /// </summary>
    private ModelReference _TargetModel = null;

    internal SyncXSForm()
    {
      InitializeComponent();

      // The constructor binds the form to SyncXSAddIn.MyAddin; ShowForm attaches it again to the
      // add-in it is given.
      this.AttachAsTopLevelForm(SyncXSAddIn.MyAddin, true);

    }

    /// <summary>
    /// Event subscriptions are made here and removed in SyncXSForm_FormClosing; the two must stay
    /// paired or the handlers keep firing on a closed form.
    /// </summary>
    private void SyncXSForm_Shown(object sender, EventArgs e)
    {
      // Update the form caption with the version.
      Version myVersion = Assembly.GetExecutingAssembly().GetName().Version;
      // Each part is padded to two digits, so version 1.2.3 becomes "01.02.03"; the revision
      // number is left out.
      string VersionNumber = myVersion.Major.ToString("00") + "." + myVersion.Minor.ToString("00") + "." + myVersion.Build.ToString("00");
      this.Text = "Synchronize XS Graphics - v" + VersionNumber;

      SyncXSAddIn.MyAddin.NewDesignFileEvent += DesignFileChangedHandler;
      SyncXSAddIn.MyAddin.ModelChangedEvent += ModelChangedHandler;
      UpdateModelList();

      // Update the _TargetModel and lblTargetModel fields
      _TargetModel = Utilities.ComApp.ActiveModelReference;
      // The target is whatever model is active when the dialog appears.
      this.lblTargetModel.Text = _TargetModel.Name;

    }

    /// <summary>
    /// Mirrors the subscriptions made in SyncXSForm_Shown.
    /// </summary>
    private void SyncXSForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      SyncXSAddIn.MyAddin.ModelChangedEvent -= ModelChangedHandler;
      SyncXSAddIn.MyAddin.NewDesignFileEvent -= DesignFileChangedHandler;
    }

    /// <summary>
    /// Method to Initialize dialogBox. Control values are set in
    /// this method
    /// </summary>
    public void InitializeDialog()
    {
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }


    /// <summary>
    /// Shows the form with the given addin as parent.
    /// </summary>
    static public void ShowForm(MicroStation.AddIn addIn)
    {
      // If form is hidden or disposed, then show it
      if (null == mainDialog || mainDialog.IsDisposed)
      {
        // A fresh instance is needed because a disposed form cannot be shown again.
        mainDialog = new SyncXSForm();

        // Check that Showdialog hasn't closed the form
        if (!mainDialog.IsDisposed)
        {
          // Connect the winform to the lifetime of the addin
          mainDialog.AttachAsTopLevelForm(addIn, false);
        }
        // If form already closed, then just return
        else
          return;
      }
      else
      {
        // connect the winform to the lifetime of the addin
        mainDialog.AttachAsTopLevelForm(addIn, false);
      }

      mainDialog.Show();

      mainDialog.mAddIn = addIn;
    }

    /// <summary>
    /// Closes, detaches and disposes the dialog, then clears the static field so the next ShowForm
    /// builds a new one.
    /// </summary>
    static public void CloseForm()
    {
      if (null == mainDialog) return;
      mainDialog.Close();
      mainDialog.MyDetach();
      mainDialog = null;
    }

    private void MyDetach()
    {
      if (mainDialog != null)
      {
        // detach the form from the addin
        mainDialog.DetachFromMicroStation();

        mainDialog.Dispose();
      }
    }

    public void ModelChangedHandler(MicroStation.AddIn addInApp, MicroStation.AddIn.ModelChangedEventArgs e)
    {
      // Reacts only to activations made by the user; activations made during processing are
      // skipped through blnMyChange.
      if ((e.Change == MicroStation.AddIn.ModelChangedEventArgs.ChangeType.Activated) &&
          (false == blnMyChange))
      {
        _TargetModel = Utilities.ComApp.ActiveModelReference;
        lblTargetModel.Text = _TargetModel.Name;

        // Remember which model we had as the source
        string sText = this.cboSourceModel.Text;

        // Update the Source Model ComboBox
        UpdateModelList();
        // UpdateModelList leaves out the active model, so if the user activated the model that was
        // the source, that name is not offered again.
        if (_TargetModel.Name != sText)
        {
          // Changing the selection raises cboSourceModel_SelectedIndexChanged, which reloads
          // _SourceModel and the level list.
          this.cboSourceModel.SelectedItem = sText;
        }

        // Update the list of Source Model Levels
        UpdateLevelList();
      }
    }

    public void DesignFileChangedHandler(MicroStation.AddIn addInApp, MicroStation.AddIn.NewDesignFileEventArgs e)
    {
      // Runs only after the new file is open, so ActiveDesignFile.Models lists the new file's
      // models.
      if (e.WhenCode == MicroStation.AddIn.NewDesignFileEventArgs.When.After)
      {
        UpdateModelList();
      }
    }

    /// <summary>
    /// Rebuilds the list with "&lt;Select&gt;" at index 0 followed by every model except the active
    /// one, compared by name. If a file has models A and B and A is active, the items are
    /// "&lt;Select&gt;" and "B"; the count is 2, so B is selected automatically.
    /// </summary>
    private void UpdateModelList()
    {
      this.cboSourceModel.Items.Clear();
      this.cboSourceModel.Items.Add("<Select>");
      foreach (ModelReference mref in Utilities.ComApp.ActiveDesignFile.Models)
      {
        if (mref.Name != Utilities.ComApp.ActiveModelReference.Name)
        {
          this.cboSourceModel.Items.Add(mref.Name);
        }
      }
      if (cboSourceModel.Items.Count == 2)
      {
        cboSourceModel.SelectedIndex = 1;
      }
      else
      {
        cboSourceModel.SelectedIndex = 0;
      }
    }

    /// <summary>
    /// Lists only the levels used in the source model; a level starts checked only when it is not
    /// yet used in the target model.
    /// </summary>
    private void UpdateLevelList()
    {
      // clear the list
      this.chlLevels.Items.Clear();

      if (null != _SourceModel)
      {
        foreach (Level lvl in _SourceModel.Levels)
        {
          if (lvl.IsInUseWithinModel(_SourceModel))
          {
            chlLevels.Items.Add(lvl.Name, !lvl.IsInUseWithinModel(_TargetModel));
          }
        }
      }
    }

    private void cboSourceModel_SelectedIndexChanged(object sender, EventArgs e)
    {
      // "<Select>" is the placeholder entry, meaning no source model.
      if (this.cboSourceModel.Text == "<Select>")
      {
        _SourceModel = null;
      }
      else
      {
        try
        {
          // The model is looked up by name. If that fails, an error is shown and _SourceModel
          // keeps its previous value.
          _SourceModel = Utilities.ComApp.ActiveDesignFile.Models[this.cboSourceModel.Text];
        }
        catch
        {
          MessageBox.Show("Could not set source model from name (" + this.cboSourceModel.Text + ")", "Error setting Source Model", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
      UpdateLevelList();
    }

    /// <summary>
    /// Both checks must pass before any model is activated or any element copied.
    /// </summary>
    private void btnProcess_Click(object sender, EventArgs e)
    {
      if (null == _SourceModel)
      {
        MessageBox.Show("Please select a Source Model", "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      if (this.chlLevels.CheckedIndices.Count == 0)
      {
        MessageBox.Show("Please check on at least one level to copy from the Source Model", "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      ProcessSections2();
    }


    /// <summary>
    /// Variant that finds each target section through the SDK by station and places each copy by
    /// converting its stored offset and elevation through the target window, then moves the
    /// element's key point onto that location.
    /// </summary>
    private void ProcessSections()
    {
      DateTime startTime = DateTime.Now;
      List<string> CheckedLevels = new List<string>();
      for (int i = 0; i < this.chlLevels.CheckedItems.Count; i++)
      {
        CheckedLevels.Add(this.chlLevels.CheckedItems[i].ToString());
      }
      double dHorizontal = 0;
      double dVertical = 0;
      // The expansion values are read only when the checkbox is ticked; TryParse leaves 0 for text
      // it cannot parse.
      if (this.chkExpandSearchRange.Checked == true)
      {
        double.TryParse(this.txtExpandHorizontally.Text, out dHorizontal);
        double.TryParse(this.txtExpandVertically.Text, out dVertical);
      }

      WriteLog("");
      WriteLog("Syncing Cross Sections from " + this.cboSourceModel.Text + " to " + this.lblTargetModel.Text);

      // Build the SourceModel list
      try
      {
        // Raised before Activate so the activation event this triggers is ignored by
        // ModelChangedHandler.
        blnMyChange = true;
        _SourceModel.Activate();
        // Discovery works on the active model, which is why the source is activated first.
        SyncXSAddIn.XSList_Source.DiscoverCrossSections(CheckedLevels, dHorizontal, dVertical);
        if (SyncXSAddIn.XSList_Source.Count == 0)
        {
          MessageBox.Show("No cross sections found in model " + this.cboSourceModel.Text, "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
      catch
      {
        MessageBox.Show("Error discovering cross sections in model " + this.cboSourceModel.Text, "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      WriteLog("Discovered " + SyncXSAddIn.XSList_Source.Count.ToString() + " Cross Sections in the Source Model");

      // Build the Target List

      _TargetModel.Activate();
      // Lowered only after the target is active again, so both activations are ignored.
      blnMyChange = false;

      // Copy the Elements from Source to Target
      int iXSCopied = 0;
      int iEltCopied = 0;
      if (SyncXSAddIn.XSList_Source.Count > 0)
      {
        foreach (CrossSectionData XS in SyncXSAddIn.XSList_Source)
        {
          WriteLog(XS.InternalStation.ToString("#0.000"));
          // Sections are paired by internal station within 0.001.
          CrossSection TargetXS = FindCrossSectionByStation(XS.InternalStation);
          if (null != TargetXS)
          {
            iXSCopied++;
            int iCopied = 0;

            foreach (XSElementData Elt in XS.ElementList)
            {
              try
              {
                // Any exception while copying or moving skips that element silently, and it is not
                // counted.
                Element NewElt = _TargetModel.CopyElement(Elt.Element, null);
                if (null != NewElt)
                {
                  // Maps the element's stored offset and elevation to plan coordinates in the
                  // target section window.
                  Point3d TargetLocation = TargetXS.ConvertWindowToPoint(new Point2d(Elt.Offset, Elt.Elevation));
                  Point3d XSPosition = Utilities.ComApp.Point3dFromXYZ(TargetLocation.X, TargetLocation.Y, TargetLocation.Z);

                  Point3d EltKeyPoint = XSElementData.GetElementKeyPoint(NewElt);
                  // Target point minus the current key point; moving by this places the key point
                  // exactly on XSPosition.
                  Point3d MoveDistance = Utilities.ComApp.Point3dSubtract(ref XSPosition, ref EltKeyPoint);

                  NewElt.Move(ref MoveDistance);
                  NewElt.Rewrite();
                  iCopied++;
                }
              }
              catch { }
            }

            // These window comparisons are only logged and do not change how elements are placed.
            if ((TargetXS.Origin.X != XS.Origin.X) || (TargetXS.Origin.Y != XS.Origin.Y))
            {
              WriteLog("    Source XS Window was at a different location than the Target XS Window");
            }
            if ((TargetXS.LeftOffset != XS.LeftOffset) || (TargetXS.RightOffset != XS.RightOffset))
            {
              WriteLog("    Source XS Window Left and/or Right Offset was different than the Target XS Window");
            }
            if ((TargetXS.TopElevation != XS.TopElevation) || (TargetXS.BottomElevation != XS.BottomElevation))
            {
              WriteLog("    Source XS Window Top and/or Bottom Elevation was different than the Target XS Window");
            }
            if (TargetXS.VerticalScale != XS.VerticalScale)
            {
              WriteLog("    Source XS Window Vertical Scale was different than the Target XS Window");
            }
            WriteLog("    Copied " + iCopied.ToString() + " Elements to Section");
            iEltCopied += iCopied;
          }
          else
          {
            WriteLog("    No Target Cross Section matching Source Cross Section");
          }
        }

      }

      System.Windows.Forms.MessageBox.Show(iEltCopied.ToString() + " Elements copied from " + iXSCopied.ToString() + " Sections in " + (DateTime.Now - startTime).ToString(), "SyncXS Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ProcessSections2()
    {
      DateTime startTime = DateTime.Now;
      List<string> CheckedLevels = new List<string>();
      for (int i = 0; i < this.chlLevels.CheckedItems.Count; i++)
      {
        CheckedLevels.Add(this.chlLevels.CheckedItems[i].ToString());
      }

      // Get the information from the text boxes
      double dHorizontal = 0;
      double dVertical = 0;
      if (this.chkExpandSearchRange.Checked == true)
      {
        double.TryParse(this.txtExpandHorizontally.Text, out dHorizontal);
        double.TryParse(this.txtExpandVertically.Text, out dVertical);
      }

      WriteLog("");
      WriteLog("Syncing Cross Sections from " + this.cboSourceModel.Text + " to " + this.lblTargetModel.Text);
      // Raised before either model is activated so that neither activation reaches
      // ModelChangedHandler.
      blnMyChange = true;

      // Build the SourceModel list
      try
      {
        _SourceModel.Activate();
        SyncXSAddIn.XSList_Source.DiscoverCrossSections(CheckedLevels, dHorizontal, dVertical);
        if (SyncXSAddIn.XSList_Source.Count == 0)
        {
          MessageBox.Show("No cross sections found in model " + this.cboSourceModel.Text, "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
      catch
      {
        MessageBox.Show("Error discovering cross sections in model " + this.cboSourceModel.Text, "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      WriteLog("Discovered " + SyncXSAddIn.XSList_Source.Count.ToString() + " Cross Sections in the Source Model");

      // Build the TargetModel list
      _TargetModel.Activate();

      // The target list is built fresh on every run, unlike the source list held on the add-in.
      CrossSections XSList_Target = new CrossSections();

      try
      {
        XSList_Target.DiscoverCrossSections(null, dHorizontal, dVertical);
        if (XSList_Target.Count == 0)
        {
          MessageBox.Show("No cross sections found in model " + this.lblTargetModel.Text, "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
      catch
      {
        MessageBox.Show("Error discovering cross sections in model " + this.lblTargetModel.Text, "Processing Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      WriteLog("Discovered " + XSList_Target.Count.ToString() + " Cross Sections in the Target Model");


      blnMyChange = false;

      // Copy the Elements from Source to Target
      int iXSCopied = 0;
      int iEltCopied = 0;
      foreach (CrossSectionData sXS in SyncXSAddIn.XSList_Source)
      {
        WriteLog(sXS.InternalStation.ToString("#0.000"));
        // Pairs sections by internal station; a null result means the target has no matching
        // section.
        CrossSectionData tXS = XSList_Target[sXS.InternalStation];
        if (null != tXS)
        {
          WriteLog(sXS.InternalStation.ToString("    Found matching target section"));
          // Every copy is moved by the difference between the window origins: a source origin at
          // (1000, 500) and a target at (1200, 450) give a move of (200, -50).
          Point3d OriginOffset = Utilities.ComApp.Point3dSubtract(ref tXS.Origin, ref sXS.Origin);
          CrossSection NextTargetXS = null;
          if (tXS.VerticalScale != sXS.VerticalScale)
          {
            NextTargetXS = FindCrossSectionByStation(sXS.InternalStation);
          }
          iXSCopied++;
          int iCopied = 0;

          foreach (XSElementData Elt in sXS.ElementList)
          {
            try
            {
              Element NewElt = _TargetModel.CopyElement(Elt.Element, null);
              if (null != NewElt)
              {
                Point3d MoveDistance = OriginOffset;
                if (tXS.VerticalScale != sXS.VerticalScale)
                {
                  // Height is taken from the bottom of the window. With elevation 105, bottom 100,
                  // source scale 10 and target scale 5, Y gains 5 × (5 − 10) = −25 on top of the
                  // origin shift.
                  MoveDistance.Y = OriginOffset.Y + (Elt.Elevation - sXS.BottomElevation) * (tXS.VerticalScale - sXS.VerticalScale);
                }
                // Rewrite is needed to store the moved geometry in the model.
                NewElt.Move(ref MoveDistance);
                NewElt.Rewrite();
                iCopied++;
              }
            }
            catch { }
          }

          // Diagnostics only, written to help explain misplaced copies.
          if ((tXS.Origin.X != sXS.Origin.X) || (tXS.Origin.Y != sXS.Origin.Y))
          {
            WriteLog("    Source XS Window was at a different location than the Target XS Window");
          }
          if ((tXS.LeftOffset != sXS.LeftOffset) || (tXS.RightOffset != sXS.RightOffset))
          {
            WriteLog("    Source XS Window Left and/or Right Offset was different than the Target XS Window");
          }
          if ((tXS.TopElevation != sXS.TopElevation) || (tXS.BottomElevation != sXS.BottomElevation))
          {
            WriteLog("    Source XS Window Top and/or Bottom Elevation was different than the Target XS Window");
          }
          if (tXS.VerticalScale != sXS.VerticalScale)
          {
            WriteLog("    Source XS Window Vertical Scale was different than the Target XS Window");
          }
          WriteLog("    Copied " + iCopied.ToString() + " Elements to Section");
          iEltCopied += iCopied;
        }
        else
        {
          WriteLog("    No Target Cross Section matching Source Cross Section");
        }
      }

      // The totals count only sections that had a match and elements copied without error; the log
      // file is in the design file's folder.
      System.Windows.Forms.MessageBox.Show(
        iEltCopied.ToString() + " Elements copied from " + iXSCopied.ToString() + " Sections in " + (DateTime.Now - startTime).ToString() + 
        "\r\n\r\nLog file written to " + Utilities.ComApp.ActiveDesignFile.Path
        , "SyncXS Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Walks each set in SdkManager.CrossSections with MoveNext and returns the first section whose
    /// internal station lies within 0.001 of the requested value, so 1250.0004 matches 1250.
    /// Returns null when no section matches.
    /// </summary>
    private CrossSection FindCrossSectionByStation(double StationValue)
    {
      foreach (CrossSectionSet XSSet in SdkManager.CrossSections)
      {
        while (XSSet.MoveNext())
        {
          CrossSection XS = (CrossSection)XSSet.Current;
          if (Math.Abs(XS.InternalStation - StationValue) < 0.001)
          {
            return XS;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Sends each message to debug output, to the console and to a log file. The file name is the
    /// calling assembly's name followed by _YYYYMMDD.log, so one file collects a day's runs.
    /// </summary>
    public static void WriteLog(string sMessage)
    {
      Debug.WriteLine(sMessage);
      System.Console.WriteLine(sMessage);

      // Create the log file path and name
      string sLogPath = Utilities.ComApp.ActiveDesignFile.Path;
      // Because WriteLog is public and static, the log name follows whichever assembly calls it.
      string callingasm = Assembly.GetCallingAssembly().Location;
      string sLogName = string.Format("{3}_{0:D4}{1:D2}{2:D2}.log", System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, System.IO.Path.GetFileNameWithoutExtension(callingasm));
      sLogName = System.IO.Path.Combine(sLogPath, sLogName);

      // Write Message to the Log
      if (!String.IsNullOrEmpty(sLogName))
      {
        try
        {
          lock (_syncObject)
          {
            // Opened in append mode and closed after every line, so earlier entries are kept and
            // each entry is on disk straight away.
            using (StreamWriter sw = new StreamWriter(sLogName, true))
            {
              sw.WriteLine(string.Format("{0:u}\t{1}", System.DateTime.Now, sMessage));
            }
          }
        }
        catch (Exception exc)
        {
          // A failure to write goes only to debug output, so logging never interrupts processing.
          Debug.WriteLine(exc.Message);
          string sLogMessage = string.Format("{0:u}\t{1}", System.DateTime.Now, sMessage);
          Debug.WriteLine("Message in error: " + sLogMessage);
        }
      }
    }  

    #region MyRegion
    /// <summary>
    /// Text that cannot be parsed is reset to "0" when focus leaves, so the values read during
    /// processing are numeric.
    /// </summary>
    private void txtExpandHorizontally_Leave(object sender, EventArgs e)
    {
      double dTest = 0;
      if (!double.TryParse(this.txtExpandHorizontally.Text, out dTest))
      {
        this.txtExpandHorizontally.Text = "0";
      }
    }

    private void txtExpandVertically_Leave(object sender, EventArgs e)
    {
      double dTest = 0;
      if (!double.TryParse(this.txtExpandVertically.Text, out dTest))
      {
        this.txtExpandVertically.Text = "0";
      }
    }

    /// <summary>
    /// The designer starts these inputs disabled; they follow the checkbox, which also decides
    /// whether processing reads them.
    /// </summary>
    private void chkExpandSearchRange_CheckedChanged(object sender, EventArgs e)
    {
      this.lblHorizontally.Enabled = this.chkExpandSearchRange.Checked;
      this.txtExpandHorizontally.Enabled = this.chkExpandSearchRange.Checked;
      this.lblVertically.Enabled = this.chkExpandSearchRange.Checked;
      this.txtExpandVertically.Enabled = this.chkExpandSearchRange.Checked;
    }
    #endregion

  }
}
