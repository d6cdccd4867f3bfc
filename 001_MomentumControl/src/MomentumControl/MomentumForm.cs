using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web;
using System.Runtime.InteropServices;

using ModbusLibrary;

namespace MomentumControl
{
    public partial class MomentumForm : Form
    {
        //**************************************************************************************

        // Resource id
        private enum FImageResource
        {
            /// <summary>
            /// Each value is an index into FImageResources, which has 16 slots, one per member, so
            /// the order here fixes each image's slot.
            /// </summary>
            Jerab = 0,
            Kocka,
            Lano,
            CommRed,
            CommGreen,
            Magnet,
            Nahoru,
            Nahoru_down,
            Dolu,
            Dolu_down,
            Vlevo,
            Vlevo_down,
            Vpravo,
            Vpravo_down,
            Stred,
            Stred_on
        }

        // Const values
        private const int MAX_WORD_VALUE = 0x7FFE;
        /// <summary>
        /// These counts size the four IO arrays below, and Init clears exactly that many entries;
        /// the digital counts also size the Modbus server.
        /// </summary>
        private const int DIGITAL_INPUTS_COUNT = 8;
        private const int DIGITAL_OUTPUTS_COUNT = 8;
        private const int ANALOG_INPUTS_COUNT = 6;
        private const int ANALOG_OUPUTS_COUNT = 4;
        /// <summary>
        /// Target speed in mm/s that the arrow buttons turn into raw speed values: 20 / 0.03 + 300
        /// ≈ 967 for the rope and 20 / 0.0351336 + 720 ≈ 1289 for the trolley.
        /// </summary>
        private const int DEFAULT_SPEED = 20;

        // Members
        private ModbusClient FClient = null;
        /// <summary>
        /// Created in frm_Load and shut down in frm_FormClosing; nothing else in this form touches
        /// it.
        /// </summary>
        private ModbusServer FServer;
        private HTTPServer FWebServer = null;
        /// <summary>
        /// Null until the first Start; replaced by a new thread on each Start after the previous
        /// one has ended.
        /// </summary>
        private System.Threading.Thread FCommunicationThread = null;

        // Digital input and outputs
        private bool[] FDigitalOutputs = new bool[DIGITAL_OUTPUTS_COUNT];
        /// <summary>
        /// Digital outputs used: 0 Magnet, 1 PosuvActive, 2 LanoActive, 3 PosuvSmer, 4 LanoSmer.
        /// Digital inputs used: 0 MagnetCidlo, 1 to 5 Cidlo1 to Cidlo5, 6 KoleckoSensor.
        /// </summary>
        private bool[] FDigitalInputs = new bool[DIGITAL_INPUTS_COUNT];
        // Analog inputs and outputs
        private ushort[] FAnalogOutputs = new ushort[ANALOG_OUPUTS_COUNT];
        /// <summary>
        /// Analog output 0 carries PosuvSpeed and output 1 carries LanoSpeed; analog input 0 is the
        /// raw position value passed to CountIO.
        /// </summary>
        private ushort[] FAnalogInputs = new ushort[ANALOG_INPUTS_COUNT];


        // Image resources
        private Image[] FImageResources = new Image[16];

        // Local variables
        private bool FNavijeniDoprava = true;
        /// <summary>
        /// Only ever true here. Nahoru sets LanoSmer to this value and Dolu to its negation, and
        /// CountIO shortens the rope when LanoSmer equals it.
        /// </summary>
        private bool FDownedButton = false;
        /// <summary>
        /// One flag shared by all five buttons. Each left MouseDown and MouseUp flips it, so a
        /// press starts a motion and the matching release stops it.
        /// </summary>
        private bool FCommunicationError = true;
        /// <summary>
        /// Both flags start true, so the timer changes the icon only when communication first
        /// succeeds and after that only on a change.
        /// </summary>
        private bool FLastCommunicationError = true;
        /// <summary>
        /// Length of the last cycle in ms, never below 10 once a cycle finishes; the average is
        /// shown in label4.
        /// </summary>
        private UInt16 FCommunicationInterval = 0;
        private UInt16 FAverageCommunicationInterval = 0;
        private Int64 FCounterStart = 0;
        private Int64 FCounterStop = 0;
        private Int64 FCounterFrequency = 0;


        /// <summary>
        /// Win32 high-resolution counter. A tick difference divided by the frequency from
        /// QueryPerformanceFrequency gives seconds.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool QueryPerformanceCounter(
             out Int64 Count);

        [DllImport("kernel32.dll")]
        static extern bool QueryPerformanceFrequency(
             out Int64 Frequency);


        //**************************************************************************************

        // Sem definujte Vaše proměnné

        // Stavový záznam simulovaných IO (vše ve stejných jednotkách jako PLC)
        private struct IoState
        {
            /// <summary>
            /// Magnet and the Active, Smer and Speed fields are commands sent to the outputs.
            /// MagnetCidlo, Cidlo1 to Cidlo5 and KoleckoSensor are read from the inputs.
            /// </summary>
            public bool Magnet;
            public bool MagnetCidlo;
            public bool KoleckoSensor;
            public bool Cidlo1;
            public bool Cidlo2;
            public bool Cidlo3;
            public bool Cidlo4;
            public bool Cidlo5;
            public bool LanoActive;
            public bool PosuvActive;
            public bool LanoSmer;
            public bool PosuvSmer;
            /// <summary>
            /// Raw speed values in increments. They produce motion in CountIO only when they reach
            /// the matching Necitlivost dead band.
            /// </summary>
            public UInt16 LanoSpeed;
            public UInt16 PosuvSpeed;
            /// <summary>
            /// Trolley position in mm, clamped to 0..SvetlostPosuvu. Lano is the rope length in mm,
            /// clamped to 0..SvetlostLana.
            /// </summary>
            public Int32 Pozice;
            public double Lano;
        }
        /// <summary>
        /// Written by the UI thread (MouseControl, checkBox2) and by the communication thread
        /// (Communicate, CountIO), and read by pbModel_Paint.
        /// </summary>
        private IoState FIO = new IoState(); // Simulated IO status (All in PLC units)

        // Geometrie a simulační konstanty modelu
        private struct SGeometrie
        {
            /// <summary>
            /// Travel limits in mm, conversion factors to mm and dead bands in increments. A
            /// speed's dead band is subtracted before it is converted to mm/s.
            /// </summary>
            public Int32 SvetlostPosuvu;
            public Int32 SvetlostLana;
            public Int32 PoziceSensorOffset;
            public double PozicePrevod;
            public double LanoPrevod;
            public double PosuvPrevod;
            public Int32 PosuvNecitlivost;
            public Int32 LanoNecitlivost;
        }
        private SGeometrie FGeometrie = new SGeometrie();
		//**************************************************************************************

        public MomentumForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets every FIO field, sets the geometry and zeroes the four IO arrays. Geometry is set
        /// only here, so FGeometrie is all zero until frm_Load calls this.
        /// </summary>
        private void Init()
        {
            FIO.Magnet = false;
            FIO.MagnetCidlo = false;
            FIO.KoleckoSensor = false;
            FIO.Cidlo1 = false;
            FIO.Cidlo2 = false;
            FIO.Cidlo3 = false;
            FIO.Cidlo4 = false;
            FIO.Cidlo5 = false;
            FIO.LanoActive = false;
            FIO.PosuvActive = false;
            FIO.LanoSmer = false;
            FIO.PosuvSmer = false;
            FIO.LanoSpeed = 0;
            FIO.PosuvSpeed = 0;
            FIO.Pozice = 0;
            FIO.Lano = 0;

            FGeometrie.SvetlostPosuvu = 500; // [mm]
            FGeometrie.SvetlostLana = 250; // [mm]
            FGeometrie.PoziceSensorOffset = 0; //[-]
            // A raw position of 32787 maps to 32787 × 0.01525 ≈ 500 mm, which is the full
            // SvetlostPosuvu.
            FGeometrie.PozicePrevod = 0.01525; //[mm/-]
            FGeometrie.LanoPrevod = 0.03; // [mm/inc]
            FGeometrie.PosuvPrevod = 0.0351336; // [mm/inc]
            FGeometrie.PosuvNecitlivost = 720; // [inc]
            FGeometrie.LanoNecitlivost = 300; // [inc]

            for (UInt16 i = 0; i < DIGITAL_INPUTS_COUNT; ++i) FDigitalInputs.SetValue(false, i);
            for (UInt16 i = 0; i < ANALOG_INPUTS_COUNT; ++i) FAnalogInputs.SetValue((UInt16)0, i);
            for (UInt16 i = 0; i < DIGITAL_OUTPUTS_COUNT; ++i) FDigitalOutputs.SetValue(false, i);
            for (UInt16 i = 0; i < ANALOG_OUPUTS_COUNT; ++i) FAnalogOutputs.SetValue((UInt16)0, i);
        }

        private void frm_Load(object sender, EventArgs e)
        {
            #region Check directory

            // The paths here, Images and the log files are relative to the working directory. A
            // missing Web folder is only logged and reported, and loading goes on.
            if (!System.IO.Directory.Exists("Web"))
            {
                System.IO.File.AppendAllText("AppErrors.log",
                    DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() +
                    " : Directory web not found." + Environment.NewLine);
                MessageBox.Show("Nenalezen adresář Web s webovým rozhraním.");
            }

            #endregion

            #region Initialize Image Resources
            // If any image fails to load, it and the remaining ones after it are left blank, and
            // the error is logged and shown.
            try
            {
                
                // Background picture, stretched over the box; pbModel_Paint draws the trolley,
                // magnet, rope and sensor dots on top of it.
                pbModel.Load("Images/jerab.gif");

                FImageResources[(int)FImageResource.Kocka] = Image.FromFile("Images/Kocka.gif");

                FImageResources[(int)FImageResource.CommRed] = Image.FromFile("Images/comm_red.jpg");
                FImageResources[(int)FImageResource.CommGreen] = Image.FromFile("Images/comm_green.jpg");
                FImageResources[(int)FImageResource.Magnet] = Image.FromFile("Images/magnet.gif");
                FImageResources[(int)FImageResource.Lano] = Image.FromFile("Images/lano.jpg");

                FImageResources[(int)FImageResource.Dolu] = Image.FromFile("Images/dolu.jpg");
                FImageResources[(int)FImageResource.Dolu_down] = Image.FromFile("Images/dolu_down.jpg");
                FImageResources[(int)FImageResource.Nahoru] = Image.FromFile("Images/nahoru.jpg");
                FImageResources[(int)FImageResource.Nahoru_down] = Image.FromFile("Images/nahoru_down.jpg");
                FImageResources[(int)FImageResource.Vlevo] = Image.FromFile("Images/vlevo.jpg");
                FImageResources[(int)FImageResource.Vlevo_down] = Image.FromFile("Images/vlevo_down.jpg");
                FImageResources[(int)FImageResource.Vpravo] = Image.FromFile("Images/vpravo.jpg");
                FImageResources[(int)FImageResource.Vpravo_down] = Image.FromFile("Images/vpravo_down.jpg");
                FImageResources[(int)FImageResource.Stred] = Image.FromFile("Images/stred.jpg");
                FImageResources[(int)FImageResource.Stred_on] = Image.FromFile("Images/stred_on.jpg");
            
            }
            catch
            {
                // Null slots get a 1×1 bitmap, so DrawImage in pbModel_Paint and the image swaps
                // in MouseControl always get a non-null image.
                for (int i = 0; i < FImageResources.Length; i++)
                    if (FImageResources[i] == null) FImageResources[i] = new Bitmap(1, 1);
                System.IO.File.AppendAllText("AppErrors.log",
                    DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() +
                    " : Load pictures error." + Environment.NewLine);
                MessageBox.Show("Chyba načítání zdrojů.");
            }

            #endregion

            #region Initialize Modbus Server and Client
            // The server object lives for the whole session and is stopped in frm_FormClosing.
            FServer = new ModbusServer(DIGITAL_OUTPUTS_COUNT, DIGITAL_INPUTS_COUNT, 12, 12);
            FServer.OnError += new EventHandler(ErrorEvent);

            // The client connects and disconnects on every cycle of Communicate instead of holding
            // the connection open. Port 502 is the standard Modbus TCP port.
            FClient = new ModbusClient("127.0.0.1", 502);
            FClient.OnError += new EventHandler(ErrorEvent);
            FClient.EventInvalidCreation = true;
            #endregion

            #region Init application variables

            // The timer interval is set here, but the timer only starts when Start is clicked.
            Init();
            tmRepaint.Interval = 100;

            #endregion

            // Created here but started only by the HTTP server button. Its notifications are
            // appended to HTTPErrors.log.
            FWebServer = new HTTPServer();
            FWebServer.OnNotify += new EventHandler(HTTPNotifyEvent);

            // Read once. Communicate divides tick differences by this value to get milliseconds.
            QueryPerformanceFrequency(out FCounterFrequency);
        
        }

        private void frm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The web server is stopped, a running communication thread is aborted (its finally
            // block disconnects the client), repainting stops and the Modbus server is shut down.
            FWebServer.Stop();

            if (FCommunicationThread != null)
            {
                if (FCommunicationThread.IsAlive)
                    FCommunicationThread.Abort();
            }
            tmRepaint.Enabled = false;

            FServer.ShutdownServer();
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // A second Start while the loop is alive does nothing, so at most one Communicate loop
            // runs at a time.
            if (FCommunicationThread != null && FCommunicationThread.IsAlive)
                return;
            tmRepaint.Enabled = true;
            FCommunicationThread = new System.Threading.Thread(Communicate);
            FCommunicationThread.Start();
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            // Abort ends the endless Communicate loop; the finally block there still closes the
            // client. Both flags are then set to true and the icon is set red directly, because
            // the timer that would do it is stopped.
            tmRepaint.Enabled = false;
            if (FCommunicationThread != null)
                FCommunicationThread.Abort();

            FCommunicationError = true;
            FLastCommunicationError = true;
            pbCommunication.Image = FImageResources[(int)FImageResource.CommRed];
        }

        private void ErrorEvent(object sender, EventArgs e)
        {
            // The cast throws InvalidCastException if a sender raises OnError with any other
            // EventArgs type.
            ErrorEventArgs args = (ErrorEventArgs)e;

            System.IO.File.AppendAllText("AppErrors.log",
                    DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() +
                    " : " + args.ErrorCode.ToString() +
                    " - " + args.Message + Environment.NewLine);
        }

        private void HTTPNotifyEvent(object sender, EventArgs e)
        {
            // Same pattern as ErrorEvent, but for web server messages, which go to a separate log.
            HTTPServer.NotifyEventArgs args = (HTTPServer.NotifyEventArgs)e;

            System.IO.File.AppendAllText("HTTPErrors.log",
                    DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() +
                    " : " + args.Message + Environment.NewLine);

        }

        private void tmRepaint_Tick(object sender, EventArgs e)
        {
            // Counts timer ticks by parsing the label's own text, which starts at "0" in the
            // designer.
            lbl.Text = (Convert.ToUInt64(lbl.Text) + 1).ToString();

            label4.Text = FAverageCommunicationInterval.ToString();

            // The image is swapped only when the error state has changed since the last tick, not
            // on every tick.
            if (FLastCommunicationError != FCommunicationError)
            {
                if (FCommunicationError)
                {
                    pbCommunication.Image = FImageResources[(int)FImageResource.CommRed];
                }
                else
                {
                    pbCommunication.Image = FImageResources[(int)FImageResource.CommGreen];
                }
                FLastCommunicationError = FCommunicationError;
            }

            // Invalidate triggers pbModel_Paint, so the model is redrawn at most about every 100
            // ms while the timer runs.
            pbModel.Invalidate();
        }

        /// <summary>
        /// Endless loop that ends only when the thread is aborted. Each cycle sets the outputs,
        /// exchanges data, reads the inputs, then busy-waits so that a cycle lasts at least 10 ms.
        /// </summary>
        private void Communicate()
        {
            while (true)
            {

                QueryPerformanceCounter(out FCounterStart);
              
                #region HW outputs setting

                //Write periodically registers
                FDigitalOutputs.SetValue(FIO.Magnet, 0);
                // Output order must match the index map on FDigitalOutputs, because the device
                // reads them by position.
                FDigitalOutputs.SetValue(FIO.PosuvActive, 1);
                FDigitalOutputs.SetValue(FIO.LanoActive, 2);
                FDigitalOutputs.SetValue(FIO.PosuvSmer, 3);
                FDigitalOutputs.SetValue(FIO.LanoSmer, 4);

                // Speeds are already capped in MouseControl; this clamp keeps any larger value
                // within 0x7FFE before it is sent.
                FAnalogOutputs.SetValue((UInt16)((FIO.PosuvSpeed <= MAX_WORD_VALUE)
                    ? FIO.PosuvSpeed
                    : MAX_WORD_VALUE), 0);
                FAnalogOutputs.SetValue((UInt16)((FIO.LanoSpeed <= MAX_WORD_VALUE)
                    ? FIO.LanoSpeed
                    : MAX_WORD_VALUE), 1);
                #endregion


                #region Refresh Data Momentum
                // A connection is opened and closed on every cycle, closed also when Stop aborts the
                // thread in between. FCommunicationError is true when the refresh fails, and in
                // that case the inputs below are left untouched.
                try
                {
                    FClient.ConnectClient();
                    // The return value is stored as the error flag, so true means this exchange
                    // failed.
                    FCommunicationError = FClient.RefreshMomentum(FDigitalOutputs, FAnalogOutputs, ref FDigitalInputs, ref FAnalogInputs);
                }
                finally
                {
                    FClient.DisconnectClient();
                }
                #endregion


                #region Read Data Modbus
                // On a failed exchange the inputs and the rope length keep their previous values
                // for this cycle.
                if (FCommunicationError == false)
                {
                    //Read input regisrer
                    FIO.MagnetCidlo = (bool)FDigitalInputs.GetValue(0);
                    FIO.Cidlo1 = (bool)FDigitalInputs.GetValue(1);
                    FIO.Cidlo2 = (bool)FDigitalInputs.GetValue(2);
                    FIO.Cidlo3 = (bool)FDigitalInputs.GetValue(3);
                    FIO.Cidlo4 = (bool)FDigitalInputs.GetValue(4);
                    FIO.Cidlo5 = (bool)FDigitalInputs.GetValue(5);
                    FIO.KoleckoSensor = (bool)FDigitalInputs.GetValue(6);
                    // CountIO runs before FCommunicationInterval is recomputed below, so it
                    // integrates with the previous cycle's length, which is 0 on the very first
                    // cycle.
                    CountIO((UInt16)FAnalogInputs.GetValue(0));
                }
                FCommunicationInterval = 0;
                // Spins without sleeping. If the exchange took 3 ms, it loops until 10 ms have
                // passed; if it took 25 ms, it exits on the first pass with 25.
                do
                {
                    QueryPerformanceCounter(out FCounterStop);
                    FCommunicationInterval = (UInt16)Math.Round(((double)(1000 * (FCounterStop - FCounterStart))) / FCounterFrequency);
                }
                while (FCommunicationInterval < 10);

                // Zero means there is no value yet. Otherwise the old average and the new value
                // are halved and added, so an average of 10 and a new value of 20 give 15.
                if (FAverageCommunicationInterval != 0)
                    FAverageCommunicationInterval = (UInt16)Math.Round(((double)(FAverageCommunicationInterval + FCommunicationInterval)) / 2);
                else
                    FAverageCommunicationInterval = FCommunicationInterval;

                #endregion
            }
        }

        /// <summary>
        /// Text that parses as a number larger than MAX_WORD_VALUE is replaced by MAX_WORD_VALUE
        /// itself.
        /// </summary>
        private void valTextChanged(object sender, EventArgs e)
        {
            if (sender is TextBox)
            {
                // Values above MAX_WORD_VALUE are cut back to it. Text that is not a number is left
                // as it is.
                UInt64 value;
                if (UInt64.TryParse(((TextBox)sender).Text, out value) && value > MAX_WORD_VALUE)
                    ((TextBox)sender).Text = MAX_WORD_VALUE.ToString();
            }
        }

        /// <summary>
        /// Both buttons pass straight through to the web server, with no check of its current
        /// state.
        /// </summary>
        private void btnHTTPstart_Click(object sender, EventArgs e)
        {
            FWebServer.Start();
        }

        private void btnHTTPstop_Click(object sender, EventArgs e)
        {
            FWebServer.Stop();
        }

        /// <summary>
        /// Shared MouseDown and MouseUp handler for the five arrow and centre boxes, which are told
        /// apart by Name. Only the left button counts, and the code relies on each down being
        /// followed by its up.
        /// </summary>
        private void MouseControl(object sender, MouseEventArgs e)
        {
            #region Nahoru
            if (((PictureBox)sender).Name == "pbNahoru")
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (FDownedButton)
                    {
                        pbNahoru.Image = FImageResources[(int)FImageResource.Nahoru];
                        FDownedButton = false;

                        FIO.LanoSpeed = 0;
                    }
                    else
                    {
                        pbNahoru.Image = FImageResources[(int)FImageResource.Nahoru_down];
                        FDownedButton = true;

                        // 20 / 0.03 + 300 = 966.67 rounds to 967, which is 667 above the rope dead
                        // band, or 20 mm/s.
                        FIO.LanoSmer = FNavijeniDoprava;
                        FIO.LanoSpeed = (UInt16)Math.Round(DEFAULT_SPEED / FGeometrie.LanoPrevod + FGeometrie.LanoNecitlivost);
                        if (FIO.LanoSpeed > MAX_WORD_VALUE)
                            FIO.LanoSpeed = MAX_WORD_VALUE;
                    }
                }
            }
            #endregion
            #region Dolu
            if (((PictureBox)sender).Name == "pbDolu")
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (FDownedButton)
                    {
                        pbDolu.Image = FImageResources[(int)FImageResource.Dolu];
                        FDownedButton = false;

                        // A release zeroes only the speed; LanoSmer keeps its last value.
                        FIO.LanoSpeed = 0;
                    }
                    else
                    {
                        pbDolu.Image = FImageResources[(int)FImageResource.Dolu_down];
                        FDownedButton = true;

                        FIO.LanoSmer = !FNavijeniDoprava;
                        FIO.LanoSpeed = (UInt16)Math.Round(DEFAULT_SPEED / FGeometrie.LanoPrevod + FGeometrie.LanoNecitlivost);
                        if (FIO.LanoSpeed > MAX_WORD_VALUE)
                            FIO.LanoSpeed = MAX_WORD_VALUE;
                    }
                }
            }
            #endregion
            #region Vpravo
            if (((PictureBox)sender).Name == "pbVpravo")
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (FDownedButton)
                    {
                        pbVpravo.Image = FImageResources[(int)FImageResource.Vpravo];
                        FDownedButton = false;

                        // A release of either sideways button stops both the trolley and the rope,
                        // because the press drove both.
                        FIO.PosuvSpeed = 0;
                        FIO.LanoSpeed = 0;
                    }
                    else
                    {
                        pbVpravo.Image = FImageResources[(int)FImageResource.Vpravo_down];
                        FDownedButton = true;

                        FIO.PosuvSmer = true;
                        FIO.PosuvSpeed = (UInt16)Math.Round(DEFAULT_SPEED / FGeometrie.PosuvPrevod + FGeometrie.PosuvNecitlivost);
                        if (FIO.PosuvSpeed > MAX_WORD_VALUE)
                            FIO.PosuvSpeed = MAX_WORD_VALUE;

                        // In CountIO the trolley term adds to Lano when PosuvSmer is true, and the
                        // rope term subtracts at the same mm/s when LanoSmer equals
                        // FNavijeniDoprava. The two cancel, so the load height does not change
                        // while the trolley moves.
                        FIO.LanoSmer = FNavijeniDoprava;
                        // The rope is driven along with the trolley at the trolley's speed in mm/s.
                        // With 1289 this gives (1289 - 720) * 0.0351336 / 0.03 + 300 ≈ 966, the
                        // same 20 mm/s.
                        FIO.LanoSpeed = (UInt16)Math.Round((FIO.PosuvSpeed - FGeometrie.PosuvNecitlivost) * FGeometrie.PosuvPrevod / FGeometrie.LanoPrevod + FGeometrie.LanoNecitlivost);
                        if (FIO.LanoSpeed > MAX_WORD_VALUE)
                            FIO.LanoSpeed = MAX_WORD_VALUE;
                    }
                }
            }
            #endregion
            #region Vlevo
            if (((PictureBox)sender).Name == "pbVlevo")
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (FDownedButton)
                    {
                        pbVlevo.Image = FImageResources[(int)FImageResource.Vlevo];
                        FDownedButton = false;

                        FIO.PosuvSpeed = 0;
                        FIO.LanoSpeed = 0;
                    }
                    else
                    {
                        pbVlevo.Image = FImageResources[(int)FImageResource.Vlevo_down];
                        FDownedButton = true;

                        // This is the mirror of Vpravo: the trolley term subtracts and the rope
                        // term, with LanoSmer not equal to FNavijeniDoprava, adds, so they cancel
                        // again.
                        FIO.PosuvSmer = false;
                        FIO.PosuvSpeed = (UInt16)Math.Round(DEFAULT_SPEED / FGeometrie.PosuvPrevod + FGeometrie.PosuvNecitlivost);
                        if (FIO.PosuvSpeed > MAX_WORD_VALUE)
                            FIO.PosuvSpeed = MAX_WORD_VALUE;

                        FIO.LanoSmer = !FNavijeniDoprava;
                        FIO.LanoSpeed = (UInt16)Math.Round((FIO.PosuvSpeed - FGeometrie.PosuvNecitlivost) * FGeometrie.PosuvPrevod / FGeometrie.LanoPrevod + FGeometrie.LanoNecitlivost);
                        if (FIO.LanoSpeed > MAX_WORD_VALUE)
                            FIO.LanoSpeed = MAX_WORD_VALUE;
                    }
                }
            }
            #endregion
            #region Stred
            // The magnet toggles only on a press; the release just clears FDownedButton. The image
            // is then set from FIO.Magnet after both events.
            if (((PictureBox)sender).Name == "pbStred")
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (FDownedButton)
                    {
                        FDownedButton = false;
                    }
                    else
                    {
                        FDownedButton = true;
                        if (FIO.Magnet)
                        {
                            FIO.Magnet = false;
                        }
                        else
                        {
                            FIO.Magnet = true;
                        }
                    }
                    if (FIO.Magnet)
                    {
                        pbStred.Image = FImageResources[(int)FImageResource.Stred_on];
                    }
                    else
                    {
                        pbStred.Image = FImageResources[(int)FImageResource.Stred];
                    }
                }
            }
            #endregion

            #region Redraw

            // Shows the raw commanded speeds after any change, for example 1289 and 966 while
            // Vpravo is held.
            label1.Text = FIO.PosuvSpeed.ToString();
            label2.Text = FIO.LanoSpeed.ToString();

            #endregion
        }

        /// <summary>
        /// Converts the raw position into mm and updates Lano from the commanded speeds over the
        /// last interval. A raw value of 16000 gives 16000 × 0.01525 = 244 mm.
        /// </summary>
        private void CountIO(UInt16 PoziceSensorValue)
        {
            FIO.Pozice = (Int32)Math.Round((PoziceSensorValue - FGeometrie.PoziceSensorOffset) * FGeometrie.PozicePrevod);
            if (FIO.Pozice < 0) FIO.Pozice = 0;
            if (FIO.Pozice > FGeometrie.SvetlostPosuvu) FIO.Pozice = FGeometrie.SvetlostPosuvu;

            // Below the dead band there is no movement. At 1289 and a 10 ms interval, the trolley
            // term is (1289 − 720) × 0.0351336 × 10 / 1000 ≈ 0.2 mm.
            if (FIO.PosuvSpeed >= FGeometrie.PosuvNecitlivost)
            {
                if (FIO.PosuvSmer)
                    FIO.Lano += (FIO.PosuvSpeed - FGeometrie.PosuvNecitlivost) * FGeometrie.PosuvPrevod * FCommunicationInterval / 1000;
                else
                    FIO.Lano -= (FIO.PosuvSpeed - FGeometrie.PosuvNecitlivost) * FGeometrie.PosuvPrevod * FCommunicationInterval / 1000;
            }

            // This term uses the rope's own dead band and factor; with 966 over 10 ms it gives
            // (966 − 300) × 0.03 × 0.01 ≈ 0.2 mm.
            if (FIO.LanoSpeed >= FGeometrie.LanoNecitlivost)
            {
                if (FIO.LanoSmer == FNavijeniDoprava)
                    FIO.Lano -= (FIO.LanoSpeed - FGeometrie.LanoNecitlivost) * FGeometrie.LanoPrevod * FCommunicationInterval / 1000;
                else
                    FIO.Lano += (FIO.LanoSpeed - FGeometrie.LanoNecitlivost) * FGeometrie.LanoPrevod * FCommunicationInterval / 1000;
            }

            // A signal from the magnet sensor resets the length to 0 before clamping. The length
            // is then clamped to 0..250 mm.
            if (FIO.MagnetCidlo) FIO.Lano = 0;
            if (FIO.Lano < 0) FIO.Lano = 0;
            if (FIO.Lano > FGeometrie.SvetlostLana) FIO.Lano = FGeometrie.SvetlostLana;
        }

        /// <summary>
        /// Every position is a fraction of pbModel's width or height, so the drawing scales with
        /// the box.
        /// </summary>
        private void pbModel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            
            int size = (int)Math.Round(0.008 * pbModel.Width);
            
            // x_posuv runs from 0.158 to 0.535 of the width over 0..500 mm. At Pozice 250 it is
            // 0.3465, about 208 px in a 600 px box.
            double x_posuv = 0.158 + (double)FIO.Pozice / FGeometrie.SvetlostPosuvu * 0.377;
            // y_lano runs from 0.32 to 0.75 of the height over 0..250 mm of rope.
            double y_lano = 0.32 + FIO.Lano / FGeometrie.SvetlostLana * 0.43;

            // Sensor dots are drawn at fixed spots, only while the matching input is true.
            if (FIO.Cidlo1) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.22 * pbModel.Width), (int)Math.Round(0.157 * pbModel.Height), size, size));
            if (FIO.Cidlo2) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.338 * pbModel.Width), (int)Math.Round(0.155 * pbModel.Height), size, size));
            if (FIO.Cidlo3) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.458 * pbModel.Width), (int)Math.Round(0.155 * pbModel.Height), size, size));
            if (FIO.Cidlo4) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.555 * pbModel.Width), (int)Math.Round(0.155 * pbModel.Height), size, size));
            if (FIO.Cidlo5) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.653 * pbModel.Width), (int)Math.Round(0.156 * pbModel.Height), size, size));

            g.DrawImage(FImageResources[(int)FImageResource.Kocka],
                new Rectangle((int)Math.Round(x_posuv * pbModel.Width), (int)Math.Round(0.04 * pbModel.Height),
                (int)Math.Round(0.12 * pbModel.Width), (int)Math.Round(0.3 * pbModel.Height)));
            // These dots and the magnet move with the trolley, offset by x_posuv − 0.158 from
            // where they sit when the trolley is at position 0.
            if (FIO.MagnetCidlo) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round((0.19 + x_posuv - 0.158) * pbModel.Width), (int)Math.Round(0.218 * pbModel.Height), size, size));
            if (FIO.KoleckoSensor) g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round((0.258 + x_posuv - 0.158) * pbModel.Width), (int)Math.Round(0.057 * pbModel.Height), size, size));
            g.DrawImage(FImageResources[(int)FImageResource.Magnet],
                new Rectangle((int)Math.Round((0.22 + 1.0000 * (x_posuv - 0.158)) * pbModel.Width), (int)Math.Round(y_lano * pbModel.Height),
                (int)Math.Round(0.04 * pbModel.Width), (int)Math.Round(0.12 * pbModel.Height)));
            // The rope is a thin strip from 0.33 of the height down toward the magnet. Its height
            // is (y_lano − 0.32) × Height, so at Lano 125 it is 0.215 × 300 ≈ 65 px, and at Lano 0
            // it is 0 px.
            g.DrawImage(FImageResources[(int)FImageResource.Lano],
                new Rectangle((int)Math.Round((0.237 + 0.9973474801061007 * (x_posuv - 0.158)) * pbModel.Width), (int)Math.Round(0.330 * pbModel.Height),
                (int)Math.Round(0.0027 * pbModel.Width), (int)Math.Round((y_lano - 0.32) * pbModel.Height)));

        }

        private void pbModel_MouseMove(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// LanoActive is sent as digital output 2 on the next cycle.
        /// </summary>
        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox2.Checked)
            {
                FIO.LanoActive = true;
            }
            else
            {
                FIO.LanoActive = false;
            }
        }
    }
}
