/*
 * A dialog that takes page numbers and ranges as comma-separated text, splits it into
 * MainForm.MainForm1.checkSumPages and runs PreCheckSum before closing; however it closes, the
 * main form's button_CheckSum is enabled again.
 */
namespace GARLATIX
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class CheckSum : Form
    {
        public Button Button_CheckSum;
        private TextBox TextBox_CheckSum;
        private Label Label_CheckSum;
        private System.ComponentModel.IContainer components = null;

        public CheckSum()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Lets only digits, backspace, '-' and ',' through; any other key is marked handled so it
        /// never reaches the box.
        /// </summary>
        private void TextBox_CheckSum_KeyPress(object sender, KeyPressEventArgs e)
        {
            char keyChar = char.ToUpper(e.KeyChar);
            if (((keyChar != '\b') && (keyChar != '-')) && (keyChar != ','))
            {
                if ((keyChar >= '0') && (keyChar <= '9'))
                {
                    return;
                }
                e.Handled = true;
            }
        }

        private void Button_CheckSum_Click(object sender, EventArgs e)
        {
            // Ranges such as "5-8" stay whole entries; an empty box gives a one-element array
            // holding an empty string.
            MainForm.MainForm1.checkSumPages = this.TextBox_CheckSum.Text.Split(new char[] { ',' });
            MainForm.MainForm1.PreCheckSum(sender, e);
            base.Close();
        }

        private void CheckSum_FormClosing(object sender, FormClosingEventArgs e)
        {
            MainForm.MainForm1.button_CheckSum.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CheckSum));
            this.Button_CheckSum = new System.Windows.Forms.Button();
            this.TextBox_CheckSum = new System.Windows.Forms.TextBox();
            this.Label_CheckSum = new System.Windows.Forms.Label();
            base.SuspendLayout();
            this.Button_CheckSum.Font = new System.Drawing.Font("宋体", 9f);
            this.Button_CheckSum.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.Button_CheckSum.Location = new System.Drawing.Point(135, 118);
            this.Button_CheckSum.Name = "Button_CheckSum";
            this.Button_CheckSum.Size = new System.Drawing.Size(67, 22);
            this.Button_CheckSum.TabIndex = 8;
            this.Button_CheckSum.Text = "OK";
            this.Button_CheckSum.UseVisualStyleBackColor = true;
            this.Button_CheckSum.Click += new System.EventHandler(Button_CheckSum_Click);
            this.TextBox_CheckSum.AllowDrop = true;
            this.TextBox_CheckSum.Location = new System.Drawing.Point(45, 82);
            this.TextBox_CheckSum.Name = "TextBox_CheckSum";
            this.TextBox_CheckSum.Size = new System.Drawing.Size(249, 21);
            this.TextBox_CheckSum.TabIndex = 7;
            this.TextBox_CheckSum.KeyPress += new System.Windows.Forms.KeyPressEventHandler(TextBox_CheckSum_KeyPress);
            this.Label_CheckSum.AutoSize = true;
            this.Label_CheckSum.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.Label_CheckSum.Location = new System.Drawing.Point(13, 10);
            this.Label_CheckSum.Name = "Label_CheckSum";
            this.Label_CheckSum.Size = new System.Drawing.Size(311, 60);
            this.Label_CheckSum.TabIndex = 6;
            this.Label_CheckSum.Text = "请输入页码和/或页码范围(用逗号隔开，起始页从0开始).\r\n\r\n例如：0,3,5-8\r\n\r\n不输入或者输入格式不正确则默认为整个Flash.";
            this.Label_CheckSum.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(337, 151);
            base.Controls.Add(this.Button_CheckSum);
            base.Controls.Add(this.TextBox_CheckSum);
            base.Controls.Add(this.Label_CheckSum);
            base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            base.Name = "CheckSum";
            this.Text = "CheckSum Settings";
            base.FormClosing += new System.Windows.Forms.FormClosingEventHandler(CheckSum_FormClosing);
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
