using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace LicenceManipulation
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ClearAllLicenseBTN = new System.Windows.Forms.Button();
            this.GetLicenseBTN = new System.Windows.Forms.Button();
            this.DeleteSelectedBTN = new System.Windows.Forms.Button();
            this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.machineID = new System.Windows.Forms.Label();
            this.mode = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // ClearAllLicenseBTN
            // 
            this.ClearAllLicenseBTN.Location = new System.Drawing.Point(330, 273);
            this.ClearAllLicenseBTN.Name = "ClearAllLicenseBTN";
            this.ClearAllLicenseBTN.Size = new System.Drawing.Size(115, 64);
            this.ClearAllLicenseBTN.TabIndex = 1;
            this.ClearAllLicenseBTN.Text = "Clear All Licenses";
            this.ClearAllLicenseBTN.UseVisualStyleBackColor = true;
            this.ClearAllLicenseBTN.Click += new System.EventHandler(this.ClearAllLicenseBTN_Click);
            // 
            // GetLicenseBTN
            // 
            this.GetLicenseBTN.Location = new System.Drawing.Point(88, 273);
            this.GetLicenseBTN.Name = "GetLicenseBTN";
            this.GetLicenseBTN.Size = new System.Drawing.Size(115, 64);
            this.GetLicenseBTN.TabIndex = 2;
            this.GetLicenseBTN.Text = "Get  New License";
            this.GetLicenseBTN.UseVisualStyleBackColor = true;
            this.GetLicenseBTN.Click += new System.EventHandler(this.GetLicenseBTN_Click);
            // 
            // DeleteSelectedBTN
            // 
            this.DeleteSelectedBTN.Location = new System.Drawing.Point(209, 273);
            this.DeleteSelectedBTN.Name = "DeleteSelectedBTN";
            this.DeleteSelectedBTN.Size = new System.Drawing.Size(115, 64);
            this.DeleteSelectedBTN.TabIndex = 3;
            this.DeleteSelectedBTN.Text = "Delete Selected License";
            this.DeleteSelectedBTN.UseVisualStyleBackColor = true;
            this.DeleteSelectedBTN.Click += new System.EventHandler(this.DeleteSelectedBTN_Click);
            // 
            // checkedListBox1
            // 
            this.checkedListBox1.FormattingEnabled = true;
            this.checkedListBox1.HorizontalScrollbar = true;
            this.checkedListBox1.Location = new System.Drawing.Point(9, 128);
            this.checkedListBox1.Name = "checkedListBox1";
            this.checkedListBox1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkedListBox1.ScrollAlwaysVisible = true;
            this.checkedListBox1.Size = new System.Drawing.Size(556, 139);
            this.checkedListBox1.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 112);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Current Licenses";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::LicenceManipulation.Properties.Resources.MC200;
            this.pictureBox1.Location = new System.Drawing.Point(140, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(252, 96);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 6;
            this.pictureBox1.TabStop = false;
            // 
            // machineID
            // 
            this.machineID.AutoSize = true;
            this.machineID.Location = new System.Drawing.Point(441, 111);
            this.machineID.Name = "machineID";
            this.machineID.Size = new System.Drawing.Size(71, 13);
            this.machineID.TabIndex = 7;
            this.machineID.Text = "MachineID = ";
            // 
            // mode
            // 
            this.mode.AutoSize = true;
            this.mode.Location = new System.Drawing.Point(487, 9);
            this.mode.Name = "mode";
            this.mode.Size = new System.Drawing.Size(0, 13);
            this.mode.TabIndex = 8;
            // 
            // Form1
            // 
            this.AcceptButton = this.GetLicenseBTN;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(574, 361);
            this.Controls.Add(this.mode);
            this.Controls.Add(this.machineID);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkedListBox1);
            this.Controls.Add(this.DeleteSelectedBTN);
            this.Controls.Add(this.GetLicenseBTN);
            this.Controls.Add(this.ClearAllLicenseBTN);
            this.Name = "Form1";
            this.Text = "DicomObjects Licence manipulation tool  ";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private Button ClearAllLicenseBTN;
        private Button GetLicenseBTN;
        private Button DeleteSelectedBTN;
        private CheckedListBox checkedListBox1;
        private Label label1;
        private PictureBox pictureBox1;
        private Label machineID;
        private Label mode;
        #endregion
    }
}
