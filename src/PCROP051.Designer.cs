namespace GARLATIX
{
    partial class PCROP051
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox_BeginSec = new System.Windows.Forms.TextBox();
            this.label_BeginSec = new System.Windows.Forms.Label();
            this.button_PCROPDelte = new System.Windows.Forms.Button();
            this.button_PCROPCreate = new System.Windows.Forms.Button();
            this.label_EndSec = new System.Windows.Forms.Label();
            this.textBox_EndSec = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBox_BeginSec
            // 
            this.textBox_BeginSec.Location = new System.Drawing.Point(149, 29);
            this.textBox_BeginSec.MaxLength = 5;
            this.textBox_BeginSec.Name = "textBox_BeginSec";
            this.textBox_BeginSec.ReadOnly = true;
            this.textBox_BeginSec.Size = new System.Drawing.Size(100, 21);
            this.textBox_BeginSec.TabIndex = 0;
            this.textBox_BeginSec.Text = "0000";
            this.textBox_BeginSec.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox_BeginSec_KeyPress);
            // 
            // label_BeginSec
            // 
            this.label_BeginSec.AutoSize = true;
            this.label_BeginSec.Location = new System.Drawing.Point(65, 32);
            this.label_BeginSec.Name = "label_BeginSec";
            this.label_BeginSec.Size = new System.Drawing.Size(65, 12);
            this.label_BeginSec.TabIndex = 1;
            this.label_BeginSec.Text = "Begin Sec:";
            // 
            // button_PCROPDelte
            // 
            this.button_PCROPDelte.Location = new System.Drawing.Point(174, 101);
            this.button_PCROPDelte.Name = "button_PCROPDelte";
            this.button_PCROPDelte.Size = new System.Drawing.Size(75, 23);
            this.button_PCROPDelte.TabIndex = 3;
            this.button_PCROPDelte.Text = "Delete";
            this.button_PCROPDelte.UseVisualStyleBackColor = true;
            this.button_PCROPDelte.Click += new System.EventHandler(this.button_PCROPDelte_Click);
            // 
            // button_PCROPCreate
            // 
            this.button_PCROPCreate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_PCROPCreate.Location = new System.Drawing.Point(67, 101);
            this.button_PCROPCreate.Name = "button_PCROPCreate";
            this.button_PCROPCreate.Size = new System.Drawing.Size(75, 23);
            this.button_PCROPCreate.TabIndex = 2;
            this.button_PCROPCreate.Text = "Create";
            this.button_PCROPCreate.UseVisualStyleBackColor = true;
            this.button_PCROPCreate.Click += new System.EventHandler(this.button_PCROPCreate_Click);
            // 
            // label_EndSec
            // 
            this.label_EndSec.AutoSize = true;
            this.label_EndSec.Location = new System.Drawing.Point(65, 67);
            this.label_EndSec.Name = "label_EndSec";
            this.label_EndSec.Size = new System.Drawing.Size(53, 12);
            this.label_EndSec.TabIndex = 25;
            this.label_EndSec.Text = "End Sec:";
            // 
            // textBox_EndSec
            // 
            this.textBox_EndSec.Location = new System.Drawing.Point(149, 64);
            this.textBox_EndSec.MaxLength = 5;
            this.textBox_EndSec.Name = "textBox_EndSec";
            this.textBox_EndSec.ReadOnly = true;
            this.textBox_EndSec.Size = new System.Drawing.Size(100, 21);
            this.textBox_EndSec.TabIndex = 1;
            this.textBox_EndSec.Text = "1023";
            this.textBox_EndSec.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox_BeginSec_KeyPress);
            // 
            // PCROP051
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(320, 145);
            this.Controls.Add(this.label_EndSec);
            this.Controls.Add(this.textBox_EndSec);
            this.Controls.Add(this.button_PCROPDelte);
            this.Controls.Add(this.button_PCROPCreate);
            this.Controls.Add(this.label_BeginSec);
            this.Controls.Add(this.textBox_BeginSec);
            this.Name = "PCROP051";
            this.Text = "PCROP";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PCROP051_FormClosing);
            this.Load += new System.EventHandler(this.PCROP051_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }



        #endregion

        private System.Windows.Forms.TextBox textBox_BeginSec;
        private System.Windows.Forms.Label label_BeginSec;
        private System.Windows.Forms.Button button_PCROPDelte;
        private System.Windows.Forms.Button button_PCROPCreate;
        private System.Windows.Forms.Label label_EndSec;
        private System.Windows.Forms.TextBox textBox_EndSec;
    }
}
