namespace PSOBBLauncher
{
    partial class 更新程序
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(更新程序));
            this.更新程序进度条 = new System.Windows.Forms.ProgressBar();
            this.更新程序文字 = new System.Windows.Forms.Label();
            this.更新文件列表 = new System.Windows.Forms.ListBox();
            this.更新完成图片 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.更新完成图片)).BeginInit();
            this.SuspendLayout();
            // 
            // 更新程序进度条
            // 
            this.更新程序进度条.BackColor = System.Drawing.SystemColors.Control;
            this.更新程序进度条.Location = new System.Drawing.Point(18, 160);
            this.更新程序进度条.Margin = new System.Windows.Forms.Padding(4);
            this.更新程序进度条.Name = "更新程序进度条";
            this.更新程序进度条.Size = new System.Drawing.Size(360, 30);
            this.更新程序进度条.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.更新程序进度条.TabIndex = 0;
            // 
            // 更新程序文字
            // 
            this.更新程序文字.AutoSize = true;
            this.更新程序文字.BackColor = System.Drawing.Color.Transparent;
            this.更新程序文字.Location = new System.Drawing.Point(18, 122);
            this.更新程序文字.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.更新程序文字.Name = "更新程序文字";
            this.更新程序文字.Size = new System.Drawing.Size(0, 18);
            this.更新程序文字.TabIndex = 2;
            // 
            // 更新文件列表
            // 
            this.更新文件列表.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.更新文件列表.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.更新文件列表.FormattingEnabled = true;
            this.更新文件列表.ItemHeight = 18;
            this.更新文件列表.Location = new System.Drawing.Point(18, 6);
            this.更新文件列表.Margin = new System.Windows.Forms.Padding(4);
            this.更新文件列表.Name = "更新文件列表";
            this.更新文件列表.Size = new System.Drawing.Size(360, 108);
            this.更新文件列表.TabIndex = 5;
            // 
            // 更新完成图片
            // 
            this.更新完成图片.BackColor = System.Drawing.Color.Transparent;
            this.更新完成图片.Image = global::PSOBBupdate.Properties.Resources.bg2_fw;
            this.更新完成图片.Location = new System.Drawing.Point(40, 18);
            this.更新完成图片.Margin = new System.Windows.Forms.Padding(4);
            this.更新完成图片.Name = "更新完成图片";
            this.更新完成图片.Size = new System.Drawing.Size(159, 160);
            this.更新完成图片.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.更新完成图片.TabIndex = 4;
            this.更新完成图片.TabStop = false;
            // 
            // 更新程序
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::PSOBBupdate.Properties.Resources.pso_20050221_800_06_fw;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(726, 196);
            this.ControlBox = false;
            this.Controls.Add(this.更新文件列表);
            this.Controls.Add(this.更新完成图片);
            this.Controls.Add(this.更新程序文字);
            this.Controls.Add(this.更新程序进度条);
            this.Cursor = System.Windows.Forms.Cursors.AppStarting;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "更新程序";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "梦幻之星中国 服务器 更新程序";
            this.Load += new System.EventHandler(this.更新程序_Load);
            this.Resize += new System.EventHandler(this.更新程序_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.更新完成图片)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar 更新程序进度条;
        private System.Windows.Forms.Label 更新程序文字;
        private System.Windows.Forms.ListBox 更新文件列表;
        private System.Windows.Forms.PictureBox 更新完成图片;
    }
}
