/*
 * Runs a Windows Forms window that drives a cash register over a serial port through
 * PCPOSOKC.EcrInterface, using sale lines fetched from SQL Server. The constructor reads settings
 * through GetConfig and builds the database connection and device interface. Two buttons open the
 * port and link to the device (Connect) and log the cashier in (Login). While the sales checkbox
 * is ticked, a timer polls for a sale file; when it finds one, it logs in, and Launch opens a
 * receipt, registers each line from GetStocks, sends the payment, closes the receipt, and then
 * deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using EntegreDBC;

namespace EntegreOlivettiEngine
{
    public class formEngine : Form
    {
        
        /// <summary>
        /// Supplies the database credentials, serial port, cashier id and password, and process id
        /// used throughout the form.
        /// </summary>
        GetConfig ini;

        DatabaseConnection connection;
        PCPOSOKC.EcrInterface EI;
        /// <summary>
        /// Written by GetStocks and read later by Launch's payment step, so GetStocks must run
        /// first for a sale.
        /// </summary>
        string TotalAmount;

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnOpenSerialPort;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.CheckBox cbSatis;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components = null;

        public formEngine()
        {
            ini = new GetConfig();
            connection = new DatabaseConnection(ini.Server, ini.Database, ini.Username, ini.Password);

            InitializeComponent();
            
            // Only creates the interface; the port is opened later by Connect or button1_Click.
            EI = new PCPOSOKC.EcrInterface("", ini.SerialPort);
            EI.SetDeviceInfo("VERIFONE", "EXTDEVICEDLL", "000114");
        }
        /// <summary>
        /// Sends one tagged command to the device. resMem is passed by value into this method, so
        /// if SendCmd2ECR replaces it the caller never sees the new object. Every caller here
        /// passes a fresh Members and ignores the response.
        /// </summary>
        public void ExecuteMethod(PCPOSOKC.Tags Tag, PCPOSOKC.Members reqMem, PCPOSOKC.Members resMem)
        {
            EI.SendCmd2ECR(Tag, reqMem, ref resMem);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            EI.SerialPortOpen(ini.SerialPort);
        }

        private void button2_Click(object sender, EventArgs e)
        {
            ExecuteMethod(PCPOSOKC.Tags.TID_ECRD_LINK, new PCPOSOKC.Members(), new PCPOSOKC.Members());
        }

        /// <summary>
        /// Opens a receipt and registers the lines for ini.ProcessId, but sends no payment and does
        /// not close the receipt.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            #region FİŞ BAŞLAT
            var initval = new PCPOSOKC.Members
            {
                DocumentType = "00",
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_FIS_BASLAT, initval, new PCPOSOKC.Members());
            #endregion

            List<PCPOSOKC.Members> lstStocks = GetStocks(ini.ProcessId);
            foreach (var stock in lstStocks)
            {
                ExecuteMethod(PCPOSOKC.Tags.TID_FISSTR_KAYDET, stock, new PCPOSOKC.Members());
            }

        }


        public List<PCPOSOKC.Members> GetStocks(string processId)
        {
            // Calls the stored procedure spGetInvoiceCash with @IslemNo set to processId; each
            // returned row becomes one receipt line.
            DataTable Sales = connection.ExecuteWithReturn("spGetInvoiceCash", new SqlParameter("@IslemNo", processId));

            List<PCPOSOKC.Members> lstStocks = new List<PCPOSOKC.Members>();
            // A sale with no rows totals 0, so no earlier sale's total is kept.
            TotalAmount = "0";
            foreach (DataRow sale in Sales.Rows)
            {
                // Every column goes through ToString, so a DBNull value becomes an empty string
                // rather than null.
                var Stock = new PCPOSOKC.Members
                {
                    ProcessType = sale["ProcessType"].ToString(),
                    UnitCode = sale["UnitCode"].ToString(),
                    ItemName = sale["ItemName"].ToString(),
                    Quantity = sale["Quantity"].ToString(),
                    Amount = sale["Amount"].ToString(),
                    CollectionId = sale["CollectionId"].ToString(),
                    DepartmentId = sale["DepartmentId"].ToString()
                };
                // Every row overwrites this, so the last row's value is kept.
                TotalAmount = sale["TotalAmount"].ToString();
                lstStocks.Add(Stock);
            }
            return lstStocks;
        }

        /// <summary>
        /// Sends payment type "01" with amount "0", then closes the receipt.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            #region ÖDEME TİPİ
            var koddeger = new PCPOSOKC.Members
            {
                PaymentType = "01",
                Amount = "0",
                AcquirerId = "11",
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_ODEME_TIPI, koddeger, new PCPOSOKC.Members());
            #endregion

            #region ÖDEME
            ExecuteMethod(PCPOSOKC.Tags.TID_FIS_KAPAT, new PCPOSOKC.Members(), new PCPOSOKC.Members());
            #endregion
        }

        private void button7_Click(object sender, EventArgs e)
        {
            #region KASİYER GİRİŞ
            var koddeger = new PCPOSOKC.Members
            {
                CashierId = "00",
                CashierPwd = "1234"
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_KASIYER_GIRIS, koddeger, new PCPOSOKC.Members());
            #endregion

            #region OPERASYON MODU DEĞİŞTİR
            var koddeger2 = new PCPOSOKC.Members
            {
                CashierId = "00",
                CashierPwd = "1234",
                EcrMode = "02"
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_CHANGE_MODE, koddeger2, new PCPOSOKC.Members());
            #endregion
        }

        /// <summary>
        /// The port is opened before the link command is sent, so that command has an open port to
        /// travel over.
        /// </summary>
        private void Connect()
        {
            EI.SerialPortOpen(ini.SerialPort);

            ExecuteMethod(PCPOSOKC.Tags.TID_ECRD_LINK, new PCPOSOKC.Members(), new PCPOSOKC.Members());
        }
        /// <summary>
        /// Logs the cashier in, then repeats the same credentials with EcrMode "02" to switch the
        /// operation mode; the two commands are sent in that order.
        /// </summary>
        private void Login()
        {
       
            #region KASİYER GİRİŞ
            var loginDetails = new PCPOSOKC.Members
            {
                CashierId = ini.CashierId,
                CashierPwd = ini.CashierPwd
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_KASIYER_GIRIS, loginDetails, new PCPOSOKC.Members());
            #endregion

            #region OPERASYON MODU DEĞİŞTİR
            var operationDetails = new PCPOSOKC.Members
            {
                CashierId = ini.CashierId,
                CashierPwd = ini.CashierPwd,
                EcrMode = "02"
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_CHANGE_MODE, operationDetails, new PCPOSOKC.Members());
            #endregion
        }
        /// <summary>
        /// The steps run in the order the device session needs: start the receipt, register the
        /// lines, set the payment, close.
        /// </summary>
        private void Launch(string SatisIslemNo, string SatisOdemeTipi)
        {
            #region FİŞ BAŞLAT
            var initval = new PCPOSOKC.Members
            {
                DocumentType = "00",
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_FIS_BASLAT, initval, new PCPOSOKC.Members());
            #endregion

           
            List<PCPOSOKC.Members> lstStocks = GetStocks(SatisIslemNo);
            foreach (var stock in lstStocks)
            {
                ExecuteMethod(PCPOSOKC.Tags.TID_FISSTR_KAYDET, stock, new PCPOSOKC.Members());
            }


            string payType;
            // The comparison is exact and case-sensitive: "N" gives "01", while "n", an empty
            // string or any other value gives "02".
            if(SatisOdemeTipi == "N")
            {
                payType = "01";
            }
            else
            {
                payType = "02";
            }
         
            #region ÖDEME TİPİ
            var koddeger = new PCPOSOKC.Members
            {
                PaymentType = payType,
                Amount = TotalAmount,
                AcquirerId = "11",
            };
            ExecuteMethod(PCPOSOKC.Tags.TID_ODEME_TIPI, koddeger, new PCPOSOKC.Members());
            #endregion

            #region ÖDEME
            ExecuteMethod(PCPOSOKC.Tags.TID_FIS_KAPAT, new PCPOSOKC.Members(), new PCPOSOKC.Members());
            #endregion
        }

        private void btnOpenSerialPort_Click(object sender, EventArgs e)
        {
            Connect();
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            Login();
        }

        /// <summary>
        /// Ticking the box starts polling for sale files and turns the text green; unticking it
        /// stops the timer.
        /// </summary>
        private void cbSatis_CheckedChanged(object sender, EventArgs e)
        {
            if (cbSatis.Checked)
            {
                cbSatis.ForeColor = System.Drawing.Color.ForestGreen;
                timer1.Enabled = true;
              
            }
            else
            {
            
                cbSatis.ForeColor = System.Drawing.Color.Black;
                timer1.Enabled = false;
            }
           
        }

        /// <summary>
        /// The timer is switched off while a tick is handled and back on at the end, so the next
        /// poll starts one Interval after this one finishes. The one-second sleep runs on the UI
        /// thread and blocks the window for that time.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            System.Threading.Thread.Sleep(1000);
            if (System.IO.File.Exists("C:\\EntegreSQL\\YazarKasa\\EntSatis.ini"))
            {
                string[] lines = System.IO.File.ReadAllLines("C:\\EntegreSQL\\YazarKasa\\EntSatis.ini");
               string SatisIslemNo = lines[1].Substring(2);
                string SatisOdemeTipi = lines[2].Substring(2);
                Login();
                Launch(SatisIslemNo, SatisOdemeTipi);
               // The file is deleted only after the sale is sent, so the next tick does not
               // process it again.
               System.IO.File.Delete("C:\\EntegreSQL\\YazarKasa\\EntSatis.ini");

            }
            timer1.Enabled = true;
        }

        /// <summary>
        /// The components container owns timer1, so disposing it also disposes the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnOpenSerialPort = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.cbSatis = new System.Windows.Forms.CheckBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::EntegreOlivettiEngine.Properties.Resources.header;
            this.pictureBox1.Location = new System.Drawing.Point(12, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(557, 211);
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // btnOpenSerialPort
            // 
            this.btnOpenSerialPort.Location = new System.Drawing.Point(575, 12);
            this.btnOpenSerialPort.Name = "btnOpenSerialPort";
            this.btnOpenSerialPort.Size = new System.Drawing.Size(121, 78);
            this.btnOpenSerialPort.TabIndex = 10;
            this.btnOpenSerialPort.Text = "MX 915 ECR Bağlan";
            this.btnOpenSerialPort.UseVisualStyleBackColor = true;
            this.btnOpenSerialPort.Click += new System.EventHandler(this.btnOpenSerialPort_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(575, 96);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(121, 78);
            this.button1.TabIndex = 11;
            this.button1.Text = "Kasiyer Girişi";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click_1);
            // 
            // cbSatis
            // 
            this.cbSatis.AutoSize = true;
            this.cbSatis.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbSatis.Location = new System.Drawing.Point(589, 190);
            this.cbSatis.Name = "cbSatis";
            this.cbSatis.Size = new System.Drawing.Size(97, 17);
            this.cbSatis.TabIndex = 12;
            this.cbSatis.Text = "Satışları aktif et";
            this.cbSatis.UseVisualStyleBackColor = true;
            this.cbSatis.CheckedChanged += new System.EventHandler(this.cbSatis_CheckedChanged);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // formEngine
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(700, 223);
            this.Controls.Add(this.cbSatis);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.btnOpenSerialPort);
            this.Controls.Add(this.pictureBox1);
            this.Name = "formEngine";
            this.Text = "Entegre Olivetti Engine";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
    static class Program
    {
        
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new formEngine());
        }
    }
}
