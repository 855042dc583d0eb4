namespace SamlAuthWB
{
    partial class FormAuth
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormAuth));
            this.webBrowserAuth = new System.Windows.Forms.WebBrowser();
            this.webBrowserInvalidCert = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowserAuth
            // 
            this.webBrowserAuth.Location = new System.Drawing.Point(0, 0);
            this.webBrowserAuth.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserAuth.Name = "webBrowserAuth";
            this.webBrowserAuth.Size = new System.Drawing.Size(1024, 387);
            this.webBrowserAuth.TabIndex = 0;
            // 
            // webBrowserInvalidCert
            // 
            this.webBrowserInvalidCert.Location = new System.Drawing.Point(0, 403);
            this.webBrowserInvalidCert.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserInvalidCert.Name = "webBrowserInvalidCert";
            this.webBrowserInvalidCert.Size = new System.Drawing.Size(1024, 519);
            this.webBrowserInvalidCert.TabIndex = 1;
            // 
            // FormAuth
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1024, 930);
            this.Controls.Add(this.webBrowserInvalidCert);
            this.Controls.Add(this.webBrowserAuth);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAuth";
            this.Text = "Saml Auth";
            this.Load += new System.EventHandler(this.FormAuth_Load);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.WebBrowser webBrowserAuth;
        private System.Windows.Forms.WebBrowser webBrowserInvalidCert;
    }
}
