namespace Renrelix.OKC.Bridge
{
    partial class Test
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.buttonBasketGonder = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(625, 34);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(122, 49);
            this.button1.TabIndex = 0;
            this.button1.Text = "Kablosuz x30tr test";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // buttonBasketGonder
            // 
            this.buttonBasketGonder.Location = new System.Drawing.Point(625, 106);
            this.buttonBasketGonder.Name = "buttonBasketGonder";
            this.buttonBasketGonder.Size = new System.Drawing.Size(122, 50);
            this.buttonBasketGonder.TabIndex = 1;
            this.buttonBasketGonder.Text = "Basket Gönder Test";
            this.buttonBasketGonder.UseVisualStyleBackColor = true;
            this.buttonBasketGonder.Click += new System.EventHandler(this.buttonBasketGonder_Click);
            // 
            // Test
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.buttonBasketGonder);
            this.Controls.Add(this.button1);
            this.Name = "Test";
            this.Text = "Test";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button buttonBasketGonder;
    }
}
