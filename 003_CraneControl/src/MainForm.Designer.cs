using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CraneControl
{
    partial class MainForm
    {
        /// <summary>
        /// Uvolněte všechny používané prostředky.
        /// </summary>
        /// <param name="disposing">hodnota true, když by se měl spravovaný prostředek odstranit; jinak false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Kód vygenerovaný Návrhářem formuláře systému Windows

        /// <summary>
        /// Nutná metoda pro podporu Návrháře - neupravovat
        /// obsah této metody v editoru kódu.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.btnHTTPstart = new System.Windows.Forms.Button();
            this.btnHTTPstop = new System.Windows.Forms.Button();
            this.Label1 = new System.Windows.Forms.Label();
            this.pbDolu = new System.Windows.Forms.PictureBox();
            this.pbNahoru = new System.Windows.Forms.PictureBox();
            this.pbVlevo = new System.Windows.Forms.PictureBox();
            this.pbVpravo = new System.Windows.Forms.PictureBox();
            this.pbStred = new System.Windows.Forms.PictureBox();
            this.pbCommunication = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tmRepaint = new System.Windows.Forms.Timer(this.components);
            this.pbModel = new System.Windows.Forms.PictureBox();
            this.lblLano = new System.Windows.Forms.Label();
            this.lblPozice = new System.Windows.Forms.Label();
            this.lblPosuv = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbDolu)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbNahoru)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbVlevo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbVpravo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbStred)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCommunication)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbModel)).BeginInit();
            this.SuspendLayout();
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(28, 310);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(75, 23);
            this.btnConnect.TabIndex = 0;
            this.btnConnect.Text = "Start";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Location = new System.Drawing.Point(109, 310);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(75, 23);
            this.btnDisconnect.TabIndex = 13;
            this.btnDisconnect.Text = "Stop";
            this.btnDisconnect.UseVisualStyleBackColor = true;
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // btnHTTPstart
            // 
            this.btnHTTPstart.Location = new System.Drawing.Point(432, 310);
            this.btnHTTPstart.Name = "btnHTTPstart";
            this.btnHTTPstart.Size = new System.Drawing.Size(75, 23);
            this.btnHTTPstart.TabIndex = 18;
            this.btnHTTPstart.Text = "HTTP server";
            this.btnHTTPstart.UseVisualStyleBackColor = true;
            this.btnHTTPstart.Click += new System.EventHandler(this.btnHTTPstart_Click);
            // 
            // btnHTTPstop
            // 
            this.btnHTTPstop.Location = new System.Drawing.Point(513, 310);
            this.btnHTTPstop.Name = "btnHTTPstop";
            this.btnHTTPstop.Size = new System.Drawing.Size(75, 23);
            this.btnHTTPstop.TabIndex = 19;
            this.btnHTTPstop.Text = "HTTP stop";
            this.btnHTTPstop.UseVisualStyleBackColor = true;
            this.btnHTTPstop.Click += new System.EventHandler(this.btnHTTPstop_Click);
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(720, 9);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(45, 13);
            this.Label1.TabIndex = 20;
            this.Label1.Text = "Pozice :";
            // 
            // pbDolu
            // 
            this.pbDolu.Image = ((System.Drawing.Image)(resources.GetObject("pbDolu.Image")));
            this.pbDolu.Location = new System.Drawing.Point(678, 223);
            this.pbDolu.Name = "pbDolu";
            this.pbDolu.Size = new System.Drawing.Size(97, 57);
            this.pbDolu.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbDolu.TabIndex = 21;
            this.pbDolu.TabStop = false;
            this.pbDolu.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            this.pbDolu.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            // 
            // pbNahoru
            // 
            this.pbNahoru.Image = ((System.Drawing.Image)(resources.GetObject("pbNahoru.Image")));
            this.pbNahoru.Location = new System.Drawing.Point(678, 78);
            this.pbNahoru.Name = "pbNahoru";
            this.pbNahoru.Size = new System.Drawing.Size(97, 57);
            this.pbNahoru.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbNahoru.TabIndex = 22;
            this.pbNahoru.TabStop = false;
            this.pbNahoru.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            this.pbNahoru.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            // 
            // pbVlevo
            // 
            this.pbVlevo.Image = ((System.Drawing.Image)(resources.GetObject("pbVlevo.Image")));
            this.pbVlevo.Location = new System.Drawing.Point(625, 131);
            this.pbVlevo.Name = "pbVlevo";
            this.pbVlevo.Size = new System.Drawing.Size(57, 97);
            this.pbVlevo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbVlevo.TabIndex = 23;
            this.pbVlevo.TabStop = false;
            this.pbVlevo.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            this.pbVlevo.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            // 
            // pbVpravo
            // 
            this.pbVpravo.Image = ((System.Drawing.Image)(resources.GetObject("pbVpravo.Image")));
            this.pbVpravo.Location = new System.Drawing.Point(772, 131);
            this.pbVpravo.Name = "pbVpravo";
            this.pbVpravo.Size = new System.Drawing.Size(57, 97);
            this.pbVpravo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbVpravo.TabIndex = 24;
            this.pbVpravo.TabStop = false;
            this.pbVpravo.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            this.pbVpravo.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            // 
            // pbStred
            // 
            this.pbStred.Image = ((System.Drawing.Image)(resources.GetObject("pbStred.Image")));
            this.pbStred.Location = new System.Drawing.Point(692, 144);
            this.pbStred.Name = "pbStred";
            this.pbStred.Size = new System.Drawing.Size(69, 69);
            this.pbStred.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbStred.TabIndex = 25;
            this.pbStred.TabStop = false;
            this.pbStred.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            this.pbStred.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MouseControl);
            // 
            // pbCommunication
            // 
            this.pbCommunication.Image = ((System.Drawing.Image)(resources.GetObject("pbCommunication.Image")));
            this.pbCommunication.Location = new System.Drawing.Point(621, 4);
            this.pbCommunication.Name = "pbCommunication";
            this.pbCommunication.Size = new System.Drawing.Size(61, 56);
            this.pbCommunication.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbCommunication.TabIndex = 26;
            this.pbCommunication.TabStop = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(618, 63);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(79, 13);
            this.label3.TabIndex = 27;
            this.label3.Text = "Communication";
            // 
            // tmRepaint
            // 
            this.tmRepaint.Tick += new System.EventHandler(this.tmRepaint_Tick);
            // 
            // pbModel
            // 
            this.pbModel.Location = new System.Drawing.Point(4, 4);
            this.pbModel.Name = "pbModel";
            this.pbModel.Size = new System.Drawing.Size(600, 300);
            this.pbModel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbModel.TabIndex = 28;
            this.pbModel.TabStop = false;
            this.pbModel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pbModel_MouseMove);
            this.pbModel.Paint += new System.Windows.Forms.PaintEventHandler(this.pbModel_Paint);
            // 
            // lblLano
            // 
            this.lblLano.AutoSize = true;
            this.lblLano.Location = new System.Drawing.Point(815, 43);
            this.lblLano.Name = "lblLano";
            this.lblLano.Size = new System.Drawing.Size(13, 13);
            this.lblLano.TabIndex = 29;
            this.lblLano.Text = "0";
            // 
            // lblPozice
            // 
            this.lblPozice.AutoSize = true;
            this.lblPozice.Location = new System.Drawing.Point(815, 9);
            this.lblPozice.Name = "lblPozice";
            this.lblPozice.Size = new System.Drawing.Size(13, 13);
            this.lblPozice.TabIndex = 31;
            this.lblPozice.Text = "0";
            // 
            // lblPosuv
            // 
            this.lblPosuv.AutoSize = true;
            this.lblPosuv.Location = new System.Drawing.Point(815, 26);
            this.lblPosuv.Name = "lblPosuv";
            this.lblPosuv.Size = new System.Drawing.Size(13, 13);
            this.lblPosuv.TabIndex = 32;
            this.lblPosuv.Text = "0";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(720, 26);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(92, 13);
            this.label2.TabIndex = 33;
            this.label2.Text = "Rychlost posuvu :";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(720, 43);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(77, 13);
            this.label4.TabIndex = 34;
            this.label4.Text = "Rychlost lana :";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(850, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(23, 13);
            this.label5.TabIndex = 35;
            this.label5.Text = "mm";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(850, 26);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(33, 13);
            this.label6.TabIndex = 36;
            this.label6.Text = "mm/s";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(850, 43);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(33, 13);
            this.label7.TabIndex = 37;
            this.label7.Text = "mm/s";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(902, 344);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblPosuv);
            this.Controls.Add(this.lblPozice);
            this.Controls.Add(this.lblLano);
            this.Controls.Add(this.pbModel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.pbCommunication);
            this.Controls.Add(this.pbStred);
            this.Controls.Add(this.pbVpravo);
            this.Controls.Add(this.pbVlevo);
            this.Controls.Add(this.pbNahoru);
            this.Controls.Add(this.pbDolu);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.btnHTTPstop);
            this.Controls.Add(this.btnHTTPstart);
            this.Controls.Add(this.btnDisconnect);
            this.Controls.Add(this.btnConnect);
            this.Name = "MainForm";
            this.Text = "Gantry Crane Control";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pbDolu)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbNahoru)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbVlevo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbVpravo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbStred)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCommunication)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbModel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
