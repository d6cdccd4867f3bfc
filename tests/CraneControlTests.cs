/*
 * Drives MainForm end to end against a library ModbusServer on port 502 that plays the Momentum
 * module. The constructor builds a fresh server and form for each test, and Dispose removes both.
 * The tests act through Gui: they click buttons, press arrow pictures and read private fields by
 * reflection. Anything the communication loop sets is checked inside Gui.Pump, which runs the
 * message loop until a condition holds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CraneControl;
using ModbusLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The crane's Momentum module is a ModbusServer of the library at 127.0.0.1:502, where the
    /// tests' App.config points the MomentumAddress setting.
    /// </summary>
    public class CraneControlTests : IDisposable
    {
        // Indexes of MainForm's FImageResource.
        const int Kocka = 1, CommRed = 3, CommGreen = 4, Nahoru_down = 7, Stred = 14, Stred_on = 15;
        /// <summary>
        /// Created before the form, so the form's client finds a listening module when Start is
        /// clicked.
        /// </summary>
        readonly ModbusServer module;
        readonly MainForm form;

        public CraneControlTests()
        {
            // Runs first so that the form finds Images and Web, and so that the AppErrors.log
            // check sees only this test's errors.
            Gui.InOutputFolder();
            module = new ModbusServer(502, 5, 8, 8, 12, 12);
            form = new MainForm();
        }

        public void Dispose()
        {
            if (form.Visible) form.Close();
            form.Dispose();
            // Frees port 502 for the next test. MagnetSensorStopsWindingOnly has already shut the
            // server down, so in that test this is a second shutdown.
            module.ShutdownServer();
        }

        /// <summary>
        /// GetField returns null for an unknown name, so renaming a field of MainForm breaks these
        /// tests at run time with a NullReferenceException.
        /// </summary>
        T Control<T>(string name) { return (T)Gui.Get(form, name); }
        Image Resource(int index) { return ((Image[])Gui.Get(form, "FImageResources"))[index]; }
        Thread Loop { get { return (Thread)Gui.Get(form, "FCommunicationThread"); } }

        [Fact]
        public void StartOpensWindowWithClientAndWebServer()
        {
            form.Show();

            Assert.Equal("Gantry Crane Control", form.Text);
            Assert.NotNull(Control<PictureBox>("pbModel").Image);
            for (int i = Kocka; i <= Stred_on; i++) Assert.NotNull(Resource(i));
            Assert.NotEqual(IntPtr.Zero, Gui.Get(Gui.Get(form, "FClient"), "FHandle"));
            // The web server holds this form, so its RefreshMomentum reads and writes this form's
            // Io.
            Assert.Same(form, Gui.Get(Gui.Get(form, "FWebServer"), "FForm"));
            Assert.False(File.Exists("AppErrors.log"));
        }

        [Fact]
        public void StartExchangesWithModuleAndShowsPositionAndSpeeds()
        {
            var indicator = Control<PictureBox>("pbCommunication");
            form.Show();
            Control<Button>("btnConnect").PerformClick();
            Thread loop = Loop;
            // A second Start while the loop runs starts no second loop.
            Control<Button>("btnConnect").PerformClick();
            Assert.Same(loop, Loop);
            // Green comes only after an exchange with the module. Pump's DoEvents lets the loop's
            // window updates run.
            Assert.True(Gui.Pump(() => indicator.Image == Resource(CommGreen)));

            Gui.Press(Control<PictureBox>("pbVpravo"));
            Assert.True(Gui.Pump(() => Control<Label>("lblPosuv").Text == "68" && Control<Label>("lblLano").Text == "68"));
            // The module reads back 255, left of the 6950 border: 0 mm.
            Assert.Equal("0", Control<Label>("lblPozice").Text);
            Assert.Equal((ushort)18634, form.Io.PosuvSpeed);

            Control<Button>("btnDisconnect").PerformClick();
            Assert.Same(Resource(CommRed), indicator.Image);
            Assert.True(Gui.Pump(() => !Loop.IsAlive));
            var client = (ModbusClient)Gui.Get(form, "FClient");
            // Disconnecting again after Stop yields EC_DISCONNECT_DISCONNECTED, which shows the
            // form had already disconnected its client.
            client.DisconnectClient();
            Assert.Equal((ushort)Modbus.Chyby.EC_DISCONNECT_DISCONNECTED, Modbus.LastClientError((IntPtr)Gui.Get(client, "FHandle")));
        }

        [Fact]
        public void EndOfTravelStopsBothDrives()
        {
            form.Show();
            Control<Button>("btnConnect").PerformClick();
            Gui.Press(Control<PictureBox>("pbVlevo"));
            // The press sets the direction at once. The loop then reads the 0 mm position, treats
            // it as the end of travel and zeroes both speeds, so the next check pumps.
            Assert.True(form.Io.PosuvSmer);

            Assert.True(Gui.Pump(() => form.Io.PosuvSpeed == 0 && form.Io.LanoSpeed == 0));
            Control<Button>("btnDisconnect").PerformClick();
        }

        [Fact]
        public void MagnetSensorStopsWindingOnly()
        {
            form.Show();
            Control<Button>("btnConnect").PerformClick();
            // Waiting for green ensures the inputs were read at least once before the module goes
            // away.
            Assert.True(Gui.Pump(() => Control<PictureBox>("pbCommunication").Image == Resource(CommGreen)));
            // Once the module is gone the last known inputs stay, so the sensor stays set.
            module.ShutdownServer();
            Assert.True(Gui.Pump(() => (bool)Gui.Get(form, "FCommunicationError")));
            // Set by hand after the error flag, so no later exchange overwrites it.
            form.Io.MagnetCidlo = true;
            var nahoru = Control<PictureBox>("pbNahoru");
            Gui.Press(nahoru);
            Assert.True(Gui.Pump(() => form.Io.LanoSpeed == 0));

            Gui.Release(nahoru);
            Gui.Press(Control<PictureBox>("pbDolu"));
            Gui.Pump(() => false, 200);
            // Down is not stopped by the sensor. After 200 ms of pumping, the rope still runs at
            // the 2204 that up gives.
            Assert.Equal((ushort)2204, form.Io.LanoSpeed);
            Control<Button>("btnDisconnect").PerformClick();
        }

        [Fact]
        public void ArrowsDriveRopeAndTrolleyAtDefaultSpeeds()
        {
            form.Show();
            var nahoru = Control<PictureBox>("pbNahoru");
            var vlevo = Control<PictureBox>("pbVlevo");

            Gui.Press(nahoru);
            // This test never connects, so a press sets Io at once without the loop.
            Assert.Equal((ushort)2204, form.Io.LanoSpeed);
            Assert.True(form.Io.LanoActive && form.Io.LanoSmer);
            Assert.Equal(120, Math.Round(form.GetLanoRychlost()));
            Assert.Same(Resource(Nahoru_down), nahoru.Image);
            Gui.Release(nahoru);
            Assert.Equal((ushort)0, form.Io.LanoSpeed);
            Assert.False(form.Io.LanoActive);

            Gui.Press(vlevo);
            Assert.Equal((ushort)18634, form.Io.PosuvSpeed);
            Assert.Equal(68, Math.Round(form.GetPosuvRychlost()));
            Assert.True(form.Io.PosuvSmer);
            // The rope follows the trolley, unwinding while it moves left.
            Assert.False(form.Io.LanoSmer);
            // A trolley speed of 18634 comes with a rope speed of 1673, not the 2204 of winding
            // alone.
            Assert.Equal((ushort)1673, form.Io.LanoSpeed);
            Gui.Release(vlevo);
            Assert.Equal((ushort)0, form.Io.PosuvSpeed);
            Assert.Equal((ushort)0, form.Io.LanoSpeed);
            Assert.False(form.Io.LanoActive);
        }

        [Fact]
        public void CentreTogglesMagnet()
        {
            form.Show();
            var stred = Control<PictureBox>("pbStred");

            Gui.Press(stred);
            Gui.Release(stred);
            Assert.True(form.Io.Magnet);
            Assert.Same(Resource(Stred_on), stred.Image);

            Gui.Press(stred);
            Gui.Release(stred);
            Assert.False(form.Io.Magnet);
            Assert.Same(Resource(Stred), stred.Image);
        }

        [Fact]
        public void ControlPanelShowsFormInputsAndHandsItOutputs()
        {
            form.Show();
            Gui.Call(Gui.Get(form, "FWebServer"), "set_WebFolder", Path.GetFullPath("Web"));
            Control<Button>("btnHTTPstart").PerformClick();
            Assert.True(Gui.Pump(Gui.WebServerAnswers));
            // Set after the server starts, because the page is built from Io at request time
            // through HTTPServer.RefreshMomentum.
            form.Io.Cidlo2 = true;
            form.Io.Pozice = 260;

            string page = Gui.Http("GET", "/controlpanel.htm");
            // DIn is HTTPServer's input n-1. DI3 is Cidlo2, now set; DI1 is MagnetCidlo, still
            // clear; AI1 is Pozice.
            Assert.Contains("disabled checked='checked'> DI3<br>", page);
            Assert.Contains("disabled> DI1<br>", page);
            Assert.Contains("AI1: 260<br>", page);

            // DO1 and DO4 map to Magnet and LanoActive. DO2 and DO3 are absent, which clears both
            // directions. AO1 and AO2 reach PosuvSpeed and LanoSpeed unchanged.
            Gui.Http("POST", "/controlpanel.htm", "DO1=1&DO4=1&AO1=18634&AO2=1673&AO3=0&AO4=0");
            Assert.True(form.Io.Magnet && form.Io.LanoActive);
            Assert.False(form.Io.PosuvSmer || form.Io.LanoSmer);
            Assert.Equal((ushort)18634, form.Io.PosuvSpeed);
            Assert.Equal((ushort)1673, form.Io.LanoSpeed);

            Control<Button>("btnHTTPstop").PerformClick();
            Assert.False(Gui.Listening(80));
        }

        [Fact]
        public void ClosingStopsWebServerAndLoop()
        {
            form.Show();
            Control<Button>("btnConnect").PerformClick();
            Control<Button>("btnHTTPstart").PerformClick();
            Assert.True(Gui.Pump(Gui.WebServerAnswers));

            // Close alone, with no Stop or Disconnect, must end both the loop and the web server.
            form.Close();

            Assert.True(Gui.Pump(() => !Loop.IsAlive));
            Assert.False(Gui.Listening(80));
        }
    }
}
