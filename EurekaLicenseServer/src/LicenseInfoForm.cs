/*
 * Shows a fixed-size dialog whose only control is a PropertyGrid listing a LicenseInfo. Call
 * SetLicenseInfo before the form is shown, because the Load handler reads the stored object to
 * fill the grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class LicenseInfoForm : Form
{
    private IContainer components;

    private PropertyGrid propertyGrid;

    private LicenseInfo licenseInfo;

    public LicenseInfoForm()
    {
        InitializeComponent();
    }

    public LicenseInfo GetLicenseInfo()
    {
        LicenseInfo info = this.licenseInfo;

        return info;
    }

    public void SetLicenseInfo(LicenseInfo info)
    {
        this.licenseInfo = info;
    }

    private void LicenseInfoForm_Load(object sender, EventArgs e)
    {
        // Runs on Load, so a later SetLicenseInfo call does not refresh the grid; with no object
        // set, the grid is given null and stays empty.
        propertyGrid.SelectedObject = GetLicenseInfo();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing == true && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(LicenseInfoForm));

        propertyGrid = new PropertyGrid();

        SuspendLayout();

        propertyGrid.HelpVisible = false;

        propertyGrid.ImeMode = ImeMode.Off;

        propertyGrid.Location = new Point(12, 12);

        propertyGrid.Name = "pg";

        propertyGrid.PropertySort = PropertySort.NoSort;

        propertyGrid.Size = new Size(375, 119);

        propertyGrid.TabIndex = 0;

        propertyGrid.ToolbarVisible = false;

        AutoScaleDimensions = new SizeF(6f, 13f);

        AutoScaleMode = AutoScaleMode.Font;

        ClientSize = new Size(399, 143);

        this.Controls.Add(propertyGrid);

        FormBorderStyle = FormBorderStyle.FixedDialog;

        Icon = (Icon)resources.GetObject("$this.Icon");

        MaximizeBox = false;

        MinimizeBox = false;

        Name = "History";

        StartPosition = FormStartPosition.CenterParent;

        Text = "授權資訊";

        Load += LicenseInfoForm_Load;

        ResumeLayout(false);
    }
}
