namespace GARLATIX
{
    partial class PCROP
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
            this.label_PCROPVal = new System.Windows.Forms.Label();
            this.label_OTPVal = new System.Windows.Forms.Label();
            this.button_PCROPReSet = new System.Windows.Forms.Button();
            this.button_PCROPSet = new System.Windows.Forms.Button();
            this.trackBar_PCROP = new System.Windows.Forms.TrackBar();
            this.trackBar_OTP = new System.Windows.Forms.TrackBar();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar_PCROP)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar_OTP)).BeginInit();
            this.SuspendLayout();
            // 
            // label_PCROPVal
            // 
            this.label_PCROPVal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label_PCROPVal.AutoSize = true;
            this.label_PCROPVal.Location = new System.Drawing.Point(257, 72);
            this.label_PCROPVal.Name = "label_PCROPVal";
            this.label_PCROPVal.Size = new System.Drawing.Size(11, 12);
            this.label_PCROPVal.TabIndex = 23;
            this.label_PCROPVal.Text = "0";
            // 
            // label_OTPVal
            // 
            this.label_OTPVal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label_OTPVal.AutoSize = true;
            this.label_OTPVal.Location = new System.Drawing.Point(257, 21);
            this.label_OTPVal.Name = "label_OTPVal";
            this.label_OTPVal.Size = new System.Drawing.Size(11, 12);
            this.label_OTPVal.TabIndex = 22;
            this.label_OTPVal.Text = "0";
            // 
            // button_PCROPReSet
            // 
            this.button_PCROPReSet.Location = new System.Drawing.Point(71, 128);
            this.button_PCROPReSet.Name = "button_PCROPReSet";
            this.button_PCROPReSet.Size = new System.Drawing.Size(75, 23);
            this.button_PCROPReSet.TabIndex = 21;
            this.button_PCROPReSet.Text = "Reset";
            this.button_PCROPReSet.UseVisualStyleBackColor = true;
            this.button_PCROPReSet.Click += new System.EventHandler(this.button_PCROPReSet_Click);
            // 
            // button_PCROPSet
            // 
            this.button_PCROPSet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_PCROPSet.Location = new System.Drawing.Point(206, 128);
            this.button_PCROPSet.Name = "button_PCROPSet";
            this.button_PCROPSet.Size = new System.Drawing.Size(75, 23);
            this.button_PCROPSet.TabIndex = 20;
            this.button_PCROPSet.Text = "Set";
            this.button_PCROPSet.UseVisualStyleBackColor = true;
            this.button_PCROPSet.Click += new System.EventHandler(this.button_PCROPSet_Click);
            // 
            // trackBar_PCROP
            // 
            this.trackBar_PCROP.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar_PCROP.LargeChange = 1;
            this.trackBar_PCROP.Location = new System.Drawing.Point(59, 72);
            this.trackBar_PCROP.Maximum = 14;
            this.trackBar_PCROP.Name = "trackBar_PCROP";
            this.trackBar_PCROP.Size = new System.Drawing.Size(192, 45);
            this.trackBar_PCROP.TabIndex = 19;
            this.trackBar_PCROP.Scroll += new System.EventHandler(this.trackBar_PCROP_Scroll);
            // 
            // trackBar_OTP
            // 
            this.trackBar_OTP.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar_OTP.LargeChange = 1;
            this.trackBar_OTP.Location = new System.Drawing.Point(100, 21);
            this.trackBar_OTP.Maximum = 2;
            this.trackBar_OTP.Name = "trackBar_OTP";
            this.trackBar_OTP.Size = new System.Drawing.Size(113, 45);
            this.trackBar_OTP.TabIndex = 18;
            this.trackBar_OTP.Scroll += new System.EventHandler(this.trackBar_OTP_Scroll);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(41, 12);
            this.label2.TabIndex = 17;
            this.label2.Text = "PCROP:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 12);
            this.label1.TabIndex = 16;
            this.label1.Text = "OTP:";
            // 
            // PCROP
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(348, 169);
            this.Controls.Add(this.label_PCROPVal);
            this.Controls.Add(this.label_OTPVal);
            this.Controls.Add(this.button_PCROPReSet);
            this.Controls.Add(this.button_PCROPSet);
            this.Controls.Add(this.trackBar_PCROP);
            this.Controls.Add(this.trackBar_OTP);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "PCROP";
            this.Text = "PCROP";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PCROP_FormClosing);
            this.Load += new System.EventHandler(this.PCROP_Load);
            ((System.ComponentModel.ISupportInitialize)(this.trackBar_PCROP)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar_OTP)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        #endregion

        private System.Windows.Forms.Label label_PCROPVal;
        private System.Windows.Forms.Label label_OTPVal;
        private System.Windows.Forms.Button button_PCROPReSet;
        private System.Windows.Forms.Button button_PCROPSet;
        private System.Windows.Forms.TrackBar trackBar_PCROP;
        private System.Windows.Forms.TrackBar trackBar_OTP;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
    }
}
