/*
 * Asks for a project name in a small dialog pre-filled with the caller's text. The OK button and
 * the Enter key both go through ConfirmEntry. ConfirmEntry rejects blank input with a warning, or
 * closes with DialogResult.OK. Cancel closes with DialogResult.Cancel, and afterwards the caller
 * reads the trimmed value from GetEnteredText.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class LicenseKeyEntryForm : Form
{
    private IContainer components;

    private Button btnCancel;

    private Button btnOK;

    private TextBox textProjectName;

    private Label label1;

    public LicenseKeyEntryForm(string enteredText)
    {
        InitializeComponent();

        // Must follow InitializeComponent so the localized captions overwrite the designer's fixed
        // ones; the OK button keeps its designer caption.
        Text = LocalizedText.GetLocalizedString("enterProjectName");

        label1.Text = LocalizedText.GetLocalizedString("projectName");

        btnCancel.Text = LocalizedText.GetLocalizedString("btnCancel");

        textProjectName.Text = enteredText;

        textProjectName.Focus();
    }

    private void OkButton_Click(object sender, EventArgs e)
    {
        ConfirmEntry();
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;

        Close();
    }

    public string GetEnteredText()
    {
        // Trimmed so spaces around the entry never reach the caller, e.g. "  alpha " becomes
        // "alpha".
        string enteredText = textProjectName.Text.Trim();

        return enteredText;
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            ConfirmEntry();
        }
    }

    private void ConfirmEntry()
    {
        // Whitespace-only input counts as empty, so "   " is refused the same as "".
        if (string.IsNullOrWhiteSpace(textProjectName.Text.Trim()))
        {
            MessageBox.Show(LocalizedText.GetLocalizedString("projectNameTxt"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Returning without setting DialogResult keeps the dialog open for another try.
            return;
        }

        DialogResult = DialogResult.OK;

        Close();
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
        btnCancel = new Button();

        btnOK = new Button();

        textProjectName = new TextBox();

        label1 = new Label();

        SuspendLayout();

        btnCancel.Location = new Point(197, 55);

        btnCancel.Name = "btnCancel";

        btnCancel.Size = new Size(75, 23);

        btnCancel.TabIndex = 2;

        btnCancel.Text = "取消";

        btnCancel.UseVisualStyleBackColor = true;

        btnCancel.Click += CancelButton_Click;

        btnOK.Location = new Point(116, 55);

        btnOK.Name = "btnOK";

        btnOK.Size = new Size(75, 23);

        btnOK.TabIndex = 1;

        btnOK.Text = "確認";

        btnOK.UseVisualStyleBackColor = true;

        btnOK.Click += OkButton_Click;

        textProjectName.Location = new Point(12, 29);

        textProjectName.Name = "textProjectName";

        textProjectName.Size = new Size(260, 20);

        textProjectName.TabIndex = 0;

        textProjectName.KeyDown += TextBox_KeyDown;

        label1.AutoSize = true;

        label1.Location = new Point(13, 13);

        label1.Name = "label1";

        label1.Size = new Size(24, 13);

        label1.TabIndex = 3;

        label1.Text = "專案名稱";

        AutoScaleDimensions = new SizeF(6f, 13f);

        AutoScaleMode = AutoScaleMode.Font;

        ClientSize = new Size(284, 93);

        this.Controls.Add(label1);

        this.Controls.Add(textProjectName);

        this.Controls.Add(btnOK);

        this.Controls.Add(btnCancel);

        MaximizeBox = false;

        MinimizeBox = false;

        Name = "EnterProjectName";

        StartPosition = FormStartPosition.CenterParent;

        Text = "EnterProjectName";

        ResumeLayout(false);

        PerformLayout();
    }
}
