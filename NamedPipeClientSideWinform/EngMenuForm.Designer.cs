namespace NamedPipeClientSideWinform
{
    partial class EngMenuForm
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
            this.components = new System.ComponentModel.Container();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.clear_btn = new System.Windows.Forms.Button();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.get_data_btn = new System.Windows.Forms.Button();
            this.selfTest_btn = new System.Windows.Forms.Button();
            this.balancing_btn = new System.Windows.Forms.Button();
            this.capsinfo_btn = new System.Windows.Forms.Button();
            this.charging_OFF_btn = new System.Windows.Forms.Button();
            this.output_Off_btn = new System.Windows.Forms.Button();
            this.eraseSelfTest_btn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(12, 42);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(352, 246);
            this.textBox1.TabIndex = 0;
            // 
            // clear_btn
            // 
            this.clear_btn.Location = new System.Drawing.Point(12, 306);
            this.clear_btn.Name = "clear_btn";
            this.clear_btn.Size = new System.Drawing.Size(96, 23);
            this.clear_btn.TabIndex = 1;
            this.clear_btn.Text = "Clear";
            this.clear_btn.UseVisualStyleBackColor = true;
            this.clear_btn.Click += new System.EventHandler(this.clear_btn_Click);
            // 
            // get_data_btn
            // 
            this.get_data_btn.Location = new System.Drawing.Point(132, 306);
            this.get_data_btn.Name = "get_data_btn";
            this.get_data_btn.Size = new System.Drawing.Size(88, 23);
            this.get_data_btn.TabIndex = 2;
            this.get_data_btn.Text = "Get Menu";
            this.get_data_btn.UseVisualStyleBackColor = true;
            this.get_data_btn.Click += new System.EventHandler(this.get_data_btn_Click);
            // 
            // selfTest_btn
            // 
            this.selfTest_btn.Location = new System.Drawing.Point(12, 351);
            this.selfTest_btn.Name = "selfTest_btn";
            this.selfTest_btn.Size = new System.Drawing.Size(96, 23);
            this.selfTest_btn.TabIndex = 3;
            this.selfTest_btn.Text = "Self Test Results";
            this.selfTest_btn.UseVisualStyleBackColor = true;
            this.selfTest_btn.Click += new System.EventHandler(this.selfTest_btn_Click);
            // 
            // balancing_btn
            // 
            this.balancing_btn.Location = new System.Drawing.Point(132, 351);
            this.balancing_btn.Name = "balancing_btn";
            this.balancing_btn.Size = new System.Drawing.Size(88, 23);
            this.balancing_btn.TabIndex = 4;
            this.balancing_btn.Text = "Balancing Test";
            this.balancing_btn.UseVisualStyleBackColor = true;
            this.balancing_btn.Click += new System.EventHandler(this.balancing_btn_Click);
            // 
            // capsinfo_btn
            // 
            this.capsinfo_btn.Location = new System.Drawing.Point(248, 306);
            this.capsinfo_btn.Name = "capsinfo_btn";
            this.capsinfo_btn.Size = new System.Drawing.Size(107, 23);
            this.capsinfo_btn.TabIndex = 5;
            this.capsinfo_btn.Text = "Get Caps Data";
            this.capsinfo_btn.UseVisualStyleBackColor = true;
            this.capsinfo_btn.Click += new System.EventHandler(this.capsinfo_btn_Click);
            // 
            // charging_OFF_btn
            // 
            this.charging_OFF_btn.Location = new System.Drawing.Point(248, 351);
            this.charging_OFF_btn.Name = "charging_OFF_btn";
            this.charging_OFF_btn.Size = new System.Drawing.Size(107, 23);
            this.charging_OFF_btn.TabIndex = 13;
            this.charging_OFF_btn.Text = "Toggle Charging";
            this.charging_OFF_btn.UseVisualStyleBackColor = true;
            this.charging_OFF_btn.Click += new System.EventHandler(this.charging_OFF_btn_Click);
            // 
            // output_Off_btn
            // 
            this.output_Off_btn.Location = new System.Drawing.Point(12, 390);
            this.output_Off_btn.Name = "output_Off_btn";
            this.output_Off_btn.Size = new System.Drawing.Size(96, 21);
            this.output_Off_btn.TabIndex = 14;
            this.output_Off_btn.Text = "Toggle Output";
            this.output_Off_btn.UseVisualStyleBackColor = true;
            this.output_Off_btn.Click += new System.EventHandler(this.output_Off_btn_Click);
            // 
            // eraseSelfTest_btn
            // 
            this.eraseSelfTest_btn.Location = new System.Drawing.Point(132, 390);
            this.eraseSelfTest_btn.Name = "eraseSelfTest_btn";
            this.eraseSelfTest_btn.Size = new System.Drawing.Size(88, 21);
            this.eraseSelfTest_btn.TabIndex = 15;
            this.eraseSelfTest_btn.Text = "Erase Self-Test";
            this.eraseSelfTest_btn.UseVisualStyleBackColor = true;
            this.eraseSelfTest_btn.Click += new System.EventHandler(this.eraseSelfTest_btn_Click);
            // 
            // EngMenuForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(383, 438);
            this.Controls.Add(this.eraseSelfTest_btn);
            this.Controls.Add(this.output_Off_btn);
            this.Controls.Add(this.charging_OFF_btn);
            this.Controls.Add(this.capsinfo_btn);
            this.Controls.Add(this.balancing_btn);
            this.Controls.Add(this.selfTest_btn);
            this.Controls.Add(this.get_data_btn);
            this.Controls.Add(this.clear_btn);
            this.Controls.Add(this.textBox1);
            this.Name = "EngMenuForm";
            this.Text = "EngMenuForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EngMenuForm_FormClosing);
            this.Load += new System.EventHandler(this.EngMenuForm_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.EngMenuForm_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button clear_btn;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.Button get_data_btn;
        private System.Windows.Forms.Button selfTest_btn;
        private System.Windows.Forms.Button balancing_btn;
        private System.Windows.Forms.Button capsinfo_btn;
        private System.Windows.Forms.Button charging_OFF_btn;
        private System.Windows.Forms.Button output_Off_btn;
        private System.Windows.Forms.Button eraseSelfTest_btn;
    }
}
