/*
 * Runs the gantry crane operator window. A background loop exchanges I/O with a Modbus client
 * every cycle, mouse presses on arrow pictures set target speeds, and a 100 ms timer redraws a
 * scaled model and the readouts. Commands pass from a UI handler through the Set*Rychlost methods,
 * which write raw speeds into the shared Io struct, to Communicate, which clamps them, applies
 * position-limit and magnet-sensor cutoffs, and sends them. Inputs come back into Io, and CountIO
 * turns the analog position into scaled units and dead-reckons Io.Lano. Io and the error flags are
 * shared by the UI thread, the loop thread and any code holding the form. MainForm_Load must run
 * before Start is pressed, because it creates the client, fills the geometry and reads the counter
 * frequency the loop divides by.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ModbusLibrary;

namespace CraneControl
{
    public partial class MainForm: Form
    {
       #region properties
        #region nested declaration
            private const int MAX_WORD_VALUE = 32766;
            /// <summary>
            /// Upper clamp for raw Posuv speed. SetPosuvRychlost and Communicate both cut larger
            /// values down to it.
            /// </summary>
            private const int MAX_POSUV_SPEED_VALUE = 20000;
            /// <summary>
            /// Upper clamp for raw Lano speed, applied in the Set*Lano methods and again in
            /// Communicate.
            /// </summary>
            private const int MAX_LANO_SPEED_VALUE = 2500;
            /// <summary>
            /// Indexes FImageResources, and its 16 members match that array's length. MainForm_Load
            /// does not fill the Jerab slot; it loads that picture straight into pbModel.
            /// </summary>
            private enum FImageResource {Jerab, Kocka, Lano, CommRed, CommGreen, Magnet, Nahoru, Nahoru_down, Dolu, Dolu_down, Vlevo, Vlevo_down, Vpravo, Vpravo_down, Stred, Stred_on};
            /// <summary>
            /// Sizes of the buffers passed to RefreshMomentum on every cycle.
            /// </summary>
            private const int DIGITAL_INPUTS_COUNT = 8;
            private const int DIGITAL_OUTPUTS_COUNT = 8;
            private const int ANALOG_INPUTS_COUNT = 6;
            private const int ANALOG_OUPUTS_COUNT = 4;
            /// <summary>
            /// Speeds asked for by the arrow buttons, in the converted units GetPosuvRychlost and
            /// GetLanoRychlost return, not raw values. SetPosuvRychlost turns 68 into raw 18634.
            /// </summary>
            private const int DEFAULT_POSUV_SPEED = 68;
            private const int DEFAULT_LANO_SPEED = 120;
            /// <summary>
            /// Crane I/O state shared by the UI thread, the communication loop and any code holding
            /// the form. Speeds are raw analog values, while Pozice and Lano are in the scaled
            /// units set up by Init and CountIO.
            /// </summary>
            public struct IoState
            {
                public bool Magnet;         //OUT 1 Magnet
                public bool MagnetCidlo;    //IN 1
                public bool KoleckoSensor;  //IN 7
                public bool Cidlo1;         //IN 2
                public bool Cidlo2;         //IN 3
                public bool Cidlo3;         //IN 4
                public bool Cidlo4;         //IN 5
                public bool Cidlo5;         //IN 6
                public bool LanoActive;     //OUT 4
                public bool PosuvActive;
                public bool LanoSmer;       //OUT 3
                public bool PosuvSmer;      //OUT 2
                public ushort LanoSpeed;    //OUT[2] 
                public ushort PosuvSpeed;   //OUT[1] 
                public int Pozice;          //IN[1]
                public int Lano;
            }

            /// <summary>
            /// Calibration that Init sets once: travel limits (Svetlost*), linear raw-to-unit
            /// factors (*Prevod) with their offsets, dead bands (*Necitlivost) below which a raw
            /// speed counts as stopped, and the raw sensor range that maps onto Posuv travel.
            /// </summary>
            public struct SGeometrie
            {
                public int SvetlostPosuvu;
                public int SvetlostLana;
                public double PozicePrevod;
                public double LanoPrevod;
                public double PosuvPrevod;
                public int PosuvNecitlivost;
                public int LanoNecitlivost;
                public double LanoOffset;
                public double PosuvOffset;
                public int PoziceLeftBorder;
                public int PoziceRightBorder;
            }
            #endregion


            #region private properties
            private System.ComponentModel.IContainer components = null;
            private Button btnConnect;
            private Button btnDisconnect;

            /// <summary>
            /// Created in MainForm_Load from the MomentumAddress app setting on port 502, the
            /// standard Modbus TCP port.
            /// </summary>
            private ModbusClient FClient = null;
            private ModbusServer FServer;
            private HTTPServer FWebServer = null;
            /// <summary>
            /// Runs Communicate. Only one runs at a time, because btnConnect_Click returns while it
            /// is alive.
            /// </summary>
            private Thread FCommunicationThread = null;

            /// <summary>
            /// Buffers exchanged on each RefreshMomentum call. The input arrays are passed by ref
            /// so the client can fill them.
            /// </summary>
            private bool[] FDigitalOutputs = new bool[DIGITAL_OUTPUTS_COUNT];
            private bool[] FDigitalInputs = new bool[DIGITAL_INPUTS_COUNT];
            private ushort[] FAnalogOutputs = new ushort[ANALOG_OUPUTS_COUNT];
            private ushort[] FAnalogInputs = new ushort[ANALOG_INPUTS_COUNT];
            /// <summary>
            /// The Lano direction value that means winding. CountIO subtracts from Io.Lano in this
            /// direction, and Communicate applies the magnet-sensor stop only when LanoSmer equals
            /// it.
            /// </summary>
            private bool FNavijeniDoprava = true;
            /// <summary>
            /// One flag shared by all five control pictures. It flips on every MouseDown and
            /// MouseUp, so the first event of a press starts a move and the second stops it.
            /// </summary>
            private bool FDownedButton = false;
            /// <summary>
            /// Both flags start true, so the first tick sees no change. The icon turns green only
            /// after the first successful exchange.
            /// </summary>
            private bool FCommunicationError = true;
            private bool FLastCommunicationError = true;
            /// <summary>
            /// Length of the last loop cycle in ms. It is at least 10 because of the wait at the
            /// end of each cycle, and CountIO uses it as its time step.
            /// </summary>
            private ushort FCommunicationInterval = 0;
            /// <summary>
            /// Running average, where 0 means that no cycle has finished yet.
            /// </summary>
            private ushort FAverageCommunicationInterval = 0;
            private Button btnHTTPstart;
            private Button btnHTTPstop;
            private Label Label1;

            /// <summary>
            /// Raw counter ticks. Interval in ms = 1000 × (stop − start) / frequency.
            /// </summary>
            private long FCounterStart = 0;
            private long FCounterStop = 0;
            private long FCounterFrequency = 0;

            private PictureBox pbDolu;
            private PictureBox pbNahoru;
            private PictureBox pbVlevo;
            private PictureBox pbVpravo;
            private PictureBox pbStred;
            private PictureBox pbCommunication;
            private Label label3;
            private System.Windows.Forms.Timer tmRepaint;
            private PictureBox pbModel;
            private Label lblLano;
            private Label lblPozice;
            private Label lblPosuv;
            private Label label2;
            private Label label4;
            private Label label5;
            private Label label6;
            private Label label7;

            private Image[] FImageResources = new Image[16];

            /// <summary>
            /// Public, so code that holds the form, such as the HTTPServer built with this, can
            /// read and set it.
            /// </summary>
            public IoState Io = new IoState();
            private SGeometrie FGeometrie = new SGeometrie();
        #endregion

        #region private methods
            #region externals
            /// <summary>
            /// Win32 high-resolution counter, used to time each communication cycle.
            /// </summary>
            [DllImport("kernel32.dll")]
            private static extern bool QueryPerformanceCounter(out long Count); 
            [DllImport("kernel32.dll")]
            private static extern bool QueryPerformanceFrequency(out long Frequency);
            #endregion
        #endregion

        #endregion

        #region public methods
        public MainForm()
        {
            InitializeComponent();
        }
        #endregion

        #region private methods

            /// <summary>
            /// Puts Io into a stopped state and derives the geometry factors. MainForm_Load calls
            /// it once, after FClient is created and before any cycle runs.
            /// </summary>
            private void Init()
            {
                    Io.Magnet = false;
                    Io.MagnetCidlo = false;
                    Io.KoleckoSensor = false;
                    Io.Cidlo1 = false;
                    Io.Cidlo2 = false;
                    Io.Cidlo3 = false;
                    Io.Cidlo4 = false;
                    Io.Cidlo5 = false;
                    Io.LanoActive = false;
                    Io.PosuvActive = true;
                    Io.LanoSmer = false;
                    Io.PosuvSmer = false;
                    Io.LanoSpeed = 0;
                    Io.PosuvSpeed = 0;
                    Io.Pozice = 0;
                    Io.Lano = 0;

                    FGeometrie.SvetlostPosuvu = 520;
                    FGeometrie.SvetlostLana = 285;

                    FGeometrie.PoziceLeftBorder = 6950;
                    FGeometrie.PoziceRightBorder = 28650;

                    // Maps raw position counts onto 0..SvetlostPosuvu: 520 / (28650 − 6950) = 520
                    // / 21700 ≈ 0.02396 per count.
                    FGeometrie.PozicePrevod = (double)FGeometrie.SvetlostPosuvu/(FGeometrie.PoziceRightBorder - FGeometrie.PoziceLeftBorder);
                    FGeometrie.LanoPrevod = (0.0978780487804878);
                    FGeometrie.PosuvPrevod = (0.0043333);

                    // Raw Posuv below 5100 (about 9.36 in converted units) and raw Lano below 1670
                    // (about 67.7) count as stopped.
                    FGeometrie.PosuvNecitlivost = 5100;
                    FGeometrie.LanoNecitlivost = 1670;

                    // Set so that GetPosuvRychlost gives 30.5882 at raw 10000: offset = 30.5882 −
                    // 43.333 = −12.7448.
                    FGeometrie.PosuvOffset = 30.5882 - 10000 * FGeometrie.PosuvPrevod;
                    // Set the same way so raw 2000 maps to 100: offset = 100 − 195.756 ≈ −95.756.
                    FGeometrie.LanoOffset = 100 - 2000 * FGeometrie.LanoPrevod;

                    for (ushort i = 0; i< DIGITAL_INPUTS_COUNT; i++) FDigitalInputs[i] = false;
                    for (ushort i = 0; i< ANALOG_INPUTS_COUNT; i++) FAnalogInputs[i] = 0;
                    for (ushort i = 0; i< DIGITAL_OUTPUTS_COUNT; i++) FDigitalOutputs[i] = false;
                    for (ushort i = 0; i< ANALOG_OUPUTS_COUNT; i++) FAnalogOutputs[i] = 0;
            }


            #region Event
            /// <summary>
            /// Prepares what the rest of the form needs, in order: images, the Modbus client,
            /// geometry, the web server and the counter frequency. A missing Web folder is only
            /// logged and reported, and loading continues.
            /// </summary>
            private void MainForm_Load(object sender, EventArgs e)
            {
                if (!Directory.Exists("Web"))
                {
                    File.AppendAllText("AppErrors.log", DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : Directory web not found." + System.Environment.NewLine);
                    MessageBox.Show("Nenalezen adresář Web s webovým rozhraním.");
                }
                // A missing image file is logged and reported. It and the images after it are left
                // blank, and the paint handler draws them so.
                try
                {
                    
                    // pbModel holds its own background picture. Only the overlays go into
                    // FImageResources.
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
                    for (int i = 0; i < FImageResources.Length; i++)
                        if (FImageResources[i] == null) FImageResources[i] = new Bitmap(1, 1);
                    File.AppendAllText("AppErrors.log", DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : Load pictures error." + System.Environment.NewLine);
                    MessageBox.Show("Chyba načítání zdrojů.");
                }
                

            
                FClient = new ModbusClient(ConfigurationManager.AppSettings["MomentumAddress"], 502);
                FClient.EventInvalidCreation = true;
                // ErrorEvent appends client errors to AppErrors.log.
                FClient.OnError += new EventHandler(this.ErrorEvent);
                
                Init();

                // Repaints every 100 ms once btnConnect_Click enables the timer.
                tmRepaint.Interval = 100;


                FWebServer = new HTTPServer(this);  
                FWebServer.OnNotify += new EventHandler(this.HTTPNotifyEvent);
        
                // Must run before the loop starts, because Communicate divides by
                // FCounterFrequency.
                QueryPerformanceFrequency(out FCounterFrequency);
            }

            /// <summary>
            /// Detaches error logging, stops the web server, aborts the loop thread if it is still
            /// running, then stops repainting.
            /// </summary>
            private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
            {
                FClient.OnError -= new EventHandler(this.ErrorEvent);
                FWebServer.Stop();
                if (FCommunicationThread != null)
                    if (FCommunicationThread.IsAlive)
                        FCommunicationThread.Abort();
                     
                tmRepaint.Enabled = false;
            }

            /// <summary>
            /// The timer and the loop thread start before the client connects, so the first cycles
            /// may report communication errors. A press while the loop runs does nothing.
            /// </summary>
            private void btnConnect_Click(object sender, EventArgs e)
            {
                if (FCommunicationThread != null && FCommunicationThread.IsAlive)
                    return;
                tmRepaint.Enabled = true;        
                FCommunicationThread = new Thread(this.Communicate);
                FCommunicationThread.Start();
               
                FClient.ConnectClient();   
            }
            /// <summary>
            /// Stops the repaint timer and the loop, then sets both error flags true so a later
            /// tick sees no change. The red icon is set here directly because the timer is off.
            /// </summary>
            private void btnDisconnect_Click(object sender, EventArgs e)
            {
                tmRepaint.Enabled = false;
                if (FCommunicationThread != null)
                    FCommunicationThread.Abort();
                FCommunicationError = true;
                FLastCommunicationError = true;
                FClient.DisconnectClient();  
                pbCommunication.Image = FImageResources[(int)FImageResource.CommRed];
            }

            /// <summary>
            /// Casts to the library's ErrorEventArgs and appends its code and message, with date
            /// and time, to AppErrors.log.
            /// </summary>
            private void ErrorEvent(object sender, EventArgs e) 
            {
                ModbusLibrary.ErrorEventArgs Ex = (ModbusLibrary.ErrorEventArgs)e;
                File.AppendAllText("AppErrors.log",DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : " + Ex.ErrorCode + " - " + Ex.Message + System.Environment.NewLine);
            }


            /// <summary>
            /// Appends web server notifications, with date and time, to HTTPErrors.log.
            /// </summary>
            private void HTTPNotifyEvent(object sender, EventArgs e) 
            {
                HTTPServer.NotifyEventArgs Ex = (HTTPServer.NotifyEventArgs)e;
                File.AppendAllText("HTTPErrors.log",DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : " + Ex.Message + System.Environment.NewLine);
            }

             /// <summary>
             /// Swaps the communication icon only when the error flag has changed since the last
             /// tick. It then makes pbModel repaint and refreshes the three readouts, with speeds
             /// shown in converted units rounded to whole numbers.
             /// </summary>
             private void tmRepaint_Tick(object sender, EventArgs e)
            {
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
                pbModel.Invalidate();
                lblPozice.Text = Io.Pozice.ToString();
                lblPosuv.Text = Math.Round(GetPosuvRychlost()).ToString();
                lblLano.Text = Math.Round(GetLanoRychlost()).ToString();       
            }
        #endregion

            /// <summary>
            /// Endless loop on its own thread, ended only by Thread.Abort from the Stop button or
            /// from closing the form. Each cycle copies commands from Io into the output buffers,
            /// applies the cutoffs, exchanges with the device, decodes the inputs if the exchange
            /// succeeds, and pads the cycle to at least 10 ms.
            /// </summary>
            private void Communicate()
        {
            while (true)
            {
                QueryPerformanceCounter(out FCounterStart);

                // Digital outputs 0 to 3 carry Magnet, PosuvSmer, LanoSmer and LanoActive.
                FDigitalOutputs.SetValue(Io.Magnet,0);
                FDigitalOutputs.SetValue(Io.PosuvSmer,1);
                FDigitalOutputs.SetValue(Io.LanoSmer,2);
                FDigitalOutputs.SetValue(Io.LanoActive,3);
                // Travel limits. At position 0 while moving with PosuvSmer true, or at
                // SvetlostPosuvu with PosuvSmer false, both speeds are zeroed in Io itself, so the
                // move stays stopped until a new command arrives.
                if ((Io.Pozice <= 0) && (Io.PosuvSpeed >= FGeometrie.PosuvNecitlivost) && (Io.PosuvSmer))
                {
                    Io.PosuvSpeed = 0;
                    Io.LanoSpeed = 0;
                }
                if ((Io.Pozice >= FGeometrie.SvetlostPosuvu) && (Io.PosuvSpeed >= FGeometrie.PosuvNecitlivost) && (!Io.PosuvSmer))
                {
                    Io.PosuvSpeed = 0;
                    Io.LanoSpeed = 0;
                }
                // Lano stops when the magnet sensor is on, but only while LanoActive is set and
                // the direction equals FNavijeniDoprava. The opposite direction is still allowed.
                if ((Io.MagnetCidlo) && (Io.LanoSpeed >=FGeometrie.LanoNecitlivost) && (Io.LanoSmer == FNavijeniDoprava) && (Io.LanoActive))
                 Io.LanoSpeed = 0;

                // Second clamp on the raw values sent: Posuv to 20000 in slot 0, Lano to 2500 in
                // slot 1.
                FAnalogOutputs.SetValue((ushort)((Io.PosuvSpeed <= MAX_POSUV_SPEED_VALUE) ? Io.PosuvSpeed : MAX_POSUV_SPEED_VALUE) , 0);
                FAnalogOutputs.SetValue((ushort)((Io.LanoSpeed <= MAX_LANO_SPEED_VALUE)  ? Io.LanoSpeed : MAX_LANO_SPEED_VALUE) , 1);
                
                
                // RefreshMomentum returns true on failure. In that case the inputs are not
                // decoded, and Io keeps its previous readings.
                FCommunicationError = FClient.RefreshMomentum(FDigitalOutputs,FAnalogOutputs,ref FDigitalInputs,ref FAnalogInputs);
                if (!FCommunicationError)
                {
                    Io.MagnetCidlo = (bool)FDigitalInputs.GetValue(0);
                    Io.Cidlo1 = (bool)FDigitalInputs.GetValue(1);
                    Io.Cidlo2 = (bool)FDigitalInputs.GetValue(2);
                    Io.Cidlo3 = (bool)FDigitalInputs.GetValue(3);
                    Io.Cidlo4 = (bool)FDigitalInputs.GetValue(4);
                    Io.Cidlo5 = (bool)FDigitalInputs.GetValue(5);
                    Io.KoleckoSensor = (bool)FDigitalInputs.GetValue(6);
                    // Analog input 0 is the raw position sensor value.
                    CountIO((ushort)FAnalogInputs.GetValue(0));
                }
                // Busy-waits until at least 10 ms have passed since the cycle start. CountIO has
                // already run in this cycle, so it uses the previous cycle's interval.
                do
                {
                    FCommunicationInterval = 0;
                    QueryPerformanceCounter(out FCounterStop);
                    FCommunicationInterval = (ushort)Math.Round((double)(1000 * (FCounterStop - FCounterStart)) / FCounterFrequency);
                } while (FCommunicationInterval < 10);
                // Averages the new value with the last average, so recent cycles weigh most: an
                // average of 12 and a new value of 16 give 14.
                if (FAverageCommunicationInterval != 0)
                    FAverageCommunicationInterval = (ushort)Math.Round(((FAverageCommunicationInterval + FCommunicationInterval) / 2.0)); else
                    FAverageCommunicationInterval = FCommunicationInterval;
            
            }
        }

        /// <summary>
        /// Starts the HTTPServer built in MainForm_Load, and the next handler stops it.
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
        /// MouseDown and MouseUp from all five control pictures arrive here. Only the left button
        /// counts; the picture name picks the action, and FDownedButton tells a press from a
        /// release.
        /// </summary>
        private void MouseControl(object sender, MouseEventArgs e)
        {
            PictureBox pb = (PictureBox)sender;

            if ((pb.Name == "pbNahoru") && (e.Button == MouseButtons.Left))
            {
                // A release restores the picture, zeroes the Lano speed and clears LanoActive.
                if (FDownedButton)
                {
                    pbNahoru.Image = FImageResources[(int)FImageResource.Nahoru];
                    FDownedButton = false;
                    Io.LanoSpeed = 0;
                    if (Io.LanoActive) Io.LanoActive = false;
                }
                else
                {
                    pbNahoru.Image = FImageResources[(int)FImageResource.Nahoru_down];
                    FDownedButton = true;
                    // Passing true means winding, so Communicate's magnet-sensor stop applies to
                    // this button. pbDolu passes false.
                    SetLanoRychlost(DEFAULT_LANO_SPEED, true);
                }
           }
            if ((pb.Name == "pbDolu") && (e.Button == MouseButtons.Left))
            {
                if (FDownedButton)
                {
                    pbDolu.Image = FImageResources[(int)FImageResource.Dolu];
                    FDownedButton = false;
                    Io.LanoSpeed = 0;
                    if (Io.LanoActive) Io.LanoActive = false;
                }
                else
                {
                    pbDolu.Image = FImageResources[(int)FImageResource.Dolu_down];
                    FDownedButton = true;
                    SetLanoRychlost(DEFAULT_LANO_SPEED, false);
                        
                }
            }
            // Posuv moves are paired with a Lano command from SetLanoRychlostSynchro, so a release
            // zeroes both speeds.
            if ((pb.Name == "pbVpravo") && (e.Button == MouseButtons.Left))
            {
                if (FDownedButton)
                {
                    pbVpravo.Image = FImageResources[(int)FImageResource.Vpravo];
                    FDownedButton = false;
                    Io.PosuvSpeed = 0;
                    Io.LanoSpeed = 0;
                    if (Io.LanoActive) Io.LanoActive = false;
                }
                else
                {
                    pbVpravo.Image = FImageResources[(int)FImageResource.Vpravo_down];
                    FDownedButton = true;
                    // The Posuv speed must be set first, because SetLanoRychlostSynchro reads it
                    // back through GetPosuvRychlost.
                    SetPosuvRychlost(DEFAULT_POSUV_SPEED,false);
                    SetLanoRychlostSynchro();
                }
            }
            if ((pb.Name == "pbVlevo") && (e.Button == MouseButtons.Left))
            {
                if (FDownedButton)
                {
                    pbVlevo.Image = FImageResources[(int)FImageResource.Vlevo];
                    FDownedButton = false;
                    Io.PosuvSpeed = 0;
                    Io.LanoSpeed = 0;
                    if (Io.LanoActive) Io.LanoActive = false;
                }
                else
                {
                    pbVlevo.Image = FImageResources[(int)FImageResource.Vlevo_down];
                    FDownedButton = true;
                    SetPosuvRychlost(DEFAULT_POSUV_SPEED,true);
                    SetLanoRychlostSynchro();
                }
            }
            
            // Toggles the magnet on the press only. The release just clears the flag, and after
            // either event the picture is redrawn from Io.Magnet.
            if ((pb.Name == "pbStred") && (e.Button == MouseButtons.Left))
            {
                if (FDownedButton)
                {
                    FDownedButton = false;
                }
                else
                {
                    FDownedButton = true;
                    if (Io.Magnet)
                    {
                        Io.Magnet = false;
                    }
                    else
                    {
                        Io.Magnet = true;
                    }
                }
                if (Io.Magnet)
                {
                    pbStred.Image = FImageResources[(int)FImageResource.Stred_on];
                }
                else
                {
                    pbStred.Image = FImageResources[(int)FImageResource.Stred];
                }
            }
            
        }

        /// <summary>
        /// Turns the raw position value into Io.Pozice and dead-reckons Io.Lano from the speeds and
        /// the last cycle length. For example, raw 17800 gives (17800 − 6950) × 520 / 21700 = 260,
        /// mid travel; readings outside 6950..28650 clamp to 0 or 520.
        /// </summary>
        private void CountIO(ushort PoziceSensorValue)
        {
            Io.Pozice = (int)Math.Round((PoziceSensorValue - FGeometrie.PoziceLeftBorder) * (FGeometrie.PozicePrevod));
            if (Io.Pozice < 0) Io.Pozice = 0;
            if (Io.Pozice > FGeometrie.SvetlostPosuvu) Io.Pozice = FGeometrie.SvetlostPosuvu;
            // Posuv motion with PosuvSmer false adds to Io.Lano, and motion with PosuvSmer true
            // subtracts from it. At 68 and a 10 ms cycle the step is round(0.68) = 1.
            if ((Io.PosuvSpeed >= FGeometrie.PosuvNecitlivost))
            {
                if (Io.PosuvSmer)
                    Io.Lano -= (int)Math.Round(GetPosuvRychlost() * FCommunicationInterval/1000.0);
                else
                    Io.Lano += (int)Math.Round(GetPosuvRychlost() * FCommunicationInterval/1000.0);
            }
            // Lano motion in the FNavijeniDoprava direction subtracts. Under
            // SetLanoRychlostSynchro the two steps are about equal and opposite, so Io.Lano stays
            // roughly constant while Posuv moves.
            if ((Io.LanoSpeed >= FGeometrie.LanoNecitlivost))
            {
                if (Io.LanoSmer == FNavijeniDoprava)
                    Io.Lano -= (int)Math.Round(GetLanoRychlost()  * FCommunicationInterval/1000.0);
                else
                    Io.Lano += (int)Math.Round(GetLanoRychlost()  * FCommunicationInterval/1000.0);
            }
            // The magnet sensor resets the estimate to 0, and the result is then clamped to
            // 0..SvetlostLana.
            if (Io.MagnetCidlo) Io.Lano = 0;
            if (Io.Lano < 0) Io.Lano = 0;
            if (Io.Lano > FGeometrie.SvetlostLana) Io.Lano = FGeometrie.SvetlostLana;

        }

        /// <summary>
        /// Draws sensor dots, the Kocka picture, the magnet and the Lano line over the stretched
        /// model image, each placed as a fraction of pbModel's size. At 600×300, Pozice 260 gives
        /// 0.158 + 0.5 × 0.377 = 0.3465, so x ≈ 208, and the dot size is round(4.8) = 5.
        /// </summary>
        private void pbModel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int Size = (int)Math.Round(0.008 * pbModel.Width);
            double Pozice = (0.158 + ((double)Io.Pozice / FGeometrie.SvetlostPosuvu * 0.377));
            // Lano 0 maps to 0.32 of the height and SvetlostLana to 0.75. The line's height is
            // (Lano − 0.32) × Height, which is 0 px at Lano 0 and 129 px at full length when the
            // height is 300.
            double Lano = (0.32 + ((double)Io.Lano / FGeometrie.SvetlostLana*0.43));
            // Each active sensor from Cidlo1 to Cidlo5 draws a yellow dot at a fixed spot.
            if (Io.Cidlo1)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.22 * pbModel.Width),(int)Math.Round(0.157 * pbModel.Height), Size, Size));
            }
            if (Io.Cidlo2)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.338 * pbModel.Width),(int)Math.Round(0.155 * pbModel.Height), Size, Size));
            }
            if (Io.Cidlo3)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.458 * pbModel.Width),(int)Math.Round(0.155 * pbModel.Height), Size, Size));
            }
            if (Io.Cidlo4)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.555 * pbModel.Width),(int)Math.Round(0.155 * pbModel.Height), Size, Size));
            }
            if (Io.Cidlo5)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round(0.653 * pbModel.Width),(int)Math.Round(0.156 * pbModel.Height), Size, Size));
            }

            g.DrawImage(FImageResources[(int)FImageResource.Kocka], new Rectangle((int)Math.Round(Pozice*pbModel.Width), (int)Math.Round(0.04*pbModel.Height), (int)Math.Round(0.12 * pbModel.Width), (int)Math.Round(0.3 * pbModel.Height)));
            // These two dots follow the Kocka picture by its offset, Pozice − 0.158.
            if(Io.MagnetCidlo)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round((0.19 + (Pozice-0.158)) * pbModel.Width), (int)Math.Round(0.218 * pbModel.Height), Size, Size));
            }
            if (Io.KoleckoSensor)
            {
                g.FillEllipse(Brushes.Yellow, new Rectangle((int)Math.Round((0.258+(Pozice-0.158)) * pbModel.Width), (int)Math.Round(0.057 * pbModel.Height), Size, Size));
            }
            g.DrawImage(FImageResources[(int)FImageResource.Magnet], new Rectangle((int)Math.Round((0.22 + 1*(Pozice-0.158)) * pbModel.Width), (int)Math.Round(Lano*pbModel.Height), (int)Math.Round(0.04*pbModel.Width), (int)Math.Round(0.12*pbModel.Height)));
            
            g.DrawImage(FImageResources[(int)FImageResource.Lano], new Rectangle((int)Math.Round((0.237 + (0.9973474801061007 * (Pozice-0.158))) * pbModel.Width), (int)Math.Round(0.33 * pbModel.Height), (int)Math.Round(0.0027 * pbModel.Width), (int)Math.Round((Lano - 0.32) * pbModel.Height)));
            
        }

        private void pbModel_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Inverse of GetPosuvRychlost: raw = (speed − PosuvOffset) / PosuvPrevod. For 68: 80.7448
        /// / 0.0043333 ≈ 18633.6, which rounds to 18634. Results above 20000 are cut to 20000, and
        /// those under the 5100 dead band become 0, meaning stop.
        /// </summary>
        private void SetPosuvRychlost(double RychlostMmS, bool Doprava)
        {
            Io.PosuvSmer = Doprava;
            Io.PosuvSpeed = (ushort)Math.Round((RychlostMmS - FGeometrie.PosuvOffset) / FGeometrie.PosuvPrevod);
            if (Io.PosuvSpeed > MAX_POSUV_SPEED_VALUE) Io.PosuvSpeed = MAX_POSUV_SPEED_VALUE;
            if (Io.PosuvSpeed < FGeometrie.PosuvNecitlivost) Io.PosuvSpeed = 0;
        }
        /// <summary>
        /// Sets LanoActive and picks the direction from Navijet relative to FNavijeniDoprava. For
        /// 120: (120 + 95.756) / 0.097878 ≈ 2204, which reads back as about 120. The same clamp to
        /// 2500 and dead band of 1670 then apply.
        /// </summary>
        private void SetLanoRychlost(double RychlostMmS, bool Navijet)
        {
            if (!Io.LanoActive) Io.LanoActive = true;
            if (Navijet) Io.LanoSmer = FNavijeniDoprava;
            else Io.LanoSmer = !FNavijeniDoprava;
            Io.LanoSpeed = (ushort)Math.Round((RychlostMmS - FGeometrie.LanoOffset) / FGeometrie.LanoPrevod);
            if (Io.LanoSpeed > MAX_LANO_SPEED_VALUE) Io.LanoSpeed = MAX_LANO_SPEED_VALUE;
            if (Io.LanoSpeed < FGeometrie.LanoNecitlivost) Io.LanoSpeed = 0;

        }
        /// <summary>
        /// Matches the Lano speed to the current Posuv speed, with a direction that offsets Posuv's
        /// effect on Io.Lano. With Posuv at raw 18634 (about 68.00) this gives about 1673, just
        /// above the 1670 dead band; a slower Posuv speed yields 0.
        /// </summary>
        private void SetLanoRychlostSynchro()
        {
            if(!Io.LanoActive) Io.LanoActive = true;
            if (!Io.PosuvSmer) Io.LanoSmer = FNavijeniDoprava;
            else Io.LanoSmer = !FNavijeniDoprava;
            Io.LanoSpeed = (ushort)Math.Round((GetPosuvRychlost() - FGeometrie.LanoOffset) / FGeometrie.LanoPrevod);
            if (Io.LanoSpeed > MAX_LANO_SPEED_VALUE) Io.LanoSpeed = MAX_LANO_SPEED_VALUE;
            if (Io.LanoSpeed < FGeometrie.LanoNecitlivost) Io.LanoSpeed = 0;
        }
        /// <summary>
        /// Converts a raw speed to converted units, returning 0 inside the dead band. Raw 10000
        /// gives 30.5882, and raw 5100, the lowest non-zero value, gives about 9.36.
        /// </summary>
        public double GetPosuvRychlost()
        {
            if (Io.PosuvSpeed < FGeometrie.PosuvNecitlivost) return 0;
            else
                return FGeometrie.PosuvPrevod * Io.PosuvSpeed + FGeometrie.PosuvOffset;
        }
        /// <summary>
        /// Same conversion for Lano: raw 2000 gives 100, and raw 1670 gives about 67.7.
        /// </summary>
        public double GetLanoRychlost()
        {
            if (Io.LanoSpeed < FGeometrie.LanoNecitlivost) return 0;
            else
                return FGeometrie.LanoPrevod * Io.LanoSpeed + FGeometrie.LanoOffset;
        }

        #endregion

    }
}
