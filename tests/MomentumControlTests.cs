/*
 * Drives MomentumForm, which, unlike the crane form, runs its own ModbusServer on port 502 as the
 * module beside its client, so these tests start no server. Each test gets a fresh form after
 * moving to the output folder, and closing the form in Dispose also frees port 502. State is read
 * through Gui by reflection, with Io reaching into the form's FIO fields. Registers the loop wrote
 * are checked through HoldingRegister, a separate client on that same server, always inside
 * Gui.Pump.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ModbusLibrary;
using MomentumControl;
using Xunit;

namespace Tests
{
    public class MomentumControlTests : IDisposable
    {
        // Indexes of MomentumForm's FImageResource.
        const int Kocka = 1, CommRed = 3, CommGreen = 4, Nahoru = 6, Nahoru_down = 7, Dolu_down = 9,
            Vlevo_down = 11, Vpravo = 12, Vpravo_down = 13, Stred = 14, Stred_on = 15;
        readonly MomentumForm form;

        public MomentumControlTests()
        {
            Gui.InOutputFolder();
            form = new MomentumForm();
        }

        public void Dispose()
        {
            if (form.Visible) form.Close();
            form.Dispose();
        }

        T Control<T>(string name) { return (T)Gui.Get(form, name); }
        Image Resource(int index) { return ((Image[])Gui.Get(form, "FImageResources"))[index]; }
        /// <summary>
        /// Returns the field boxed, so Assert.Equal compares with Equals, and an expected speed
        /// must be written as a ushort, such as (ushort)967.
        /// </summary>
        object Io(string name) { return Gui.Get(Gui.Get(form, "FIO"), name); }
        Thread Loop { get { return (Thread)Gui.Get(form, "FCommunicationThread"); } }

        /// <summary>
        /// Opens a new client to the form's own server for a single read, so it sees what the
        /// form's loop last wrote there.
        /// </summary>
        ushort HoldingRegister(ushort number)
        {
            var client = new ModbusClient("127.0.0.1", 502);
            ushort value = 0;
            client.ConnectClient();
            client.ReadHoldingRegister(number, ref value);
            client.DisconnectClient();
            return value;
        }

        [Fact]
        public void StartOpensWindowWithItsOwnServerAndClient()
        {
            form.Show();

            Assert.Equal("Momentum Control", form.Text);
            Assert.NotNull(Control<PictureBox>("pbModel").Image);
            for (int i = Kocka; i <= Stred_on; i++) Assert.NotNull(Resource(i));
            Assert.NotNull(Control<PictureBox>("pbCommunication").Image);
            // The form's own server listens on 502 once the form is shown.
            Assert.True(Gui.Listening(502));
            Assert.NotNull(Gui.Get(form, "FClient"));
            Assert.False(File.Exists("AppErrors.log"));
        }

        [Fact]
        public void MissingWebFolderIsLoggedAndShown()
        {
            // A fresh temp folder has no Web subfolder. The test relies on Show blocking in a
            // modal error dialog: the timer ticks inside that dialog's message loop and closes the
            // first form other than this one. So shown counts the dialog, and the log lands in the
            // temp folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            int shown = 0;
            var closer = new System.Windows.Forms.Timer { Interval = 50 };
            closer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms)
                    if (open != form) { shown++; open.Close(); break; }
            };
            closer.Start();
            form.Show();
            closer.Stop();

            Assert.True(shown >= 1);
            Assert.Contains("Directory web not found.", File.ReadAllText(Path.Combine(folder, "AppErrors.log")));
        }

        [Fact]
        public void StartExchangesWithModuleAndStopTurnsIndicatorRed()
        {
            var indicator = Control<PictureBox>("pbCommunication");
            form.Show();
            Control<Button>("btnConnect").PerformClick();
            Thread loop = Loop;
            // A second Start while the loop runs starts no second loop.
            Control<Button>("btnConnect").PerformClick();
            Assert.Same(loop, Loop);
            // The rope runs down at 20 mm/s, 0.2 mm a cycle.
            Gui.Press(Control<PictureBox>("pbDolu"));

            // Down is pressed before pumping. The loop must turn the indicator green and move Lano
            // above 0, and lbl must then show a non-zero value.
            Assert.True(Gui.Pump(() => indicator.Image == Resource(CommGreen) && (double)Io("Lano") > 0));
            Assert.True(Gui.Pump(() => Control<Label>("lbl").Text != "0"));
            Assert.True(ushort.Parse(Control<Label>("label4").Text) >= 10);
            // Analog input 1 reads back 255 from the module: 255 * 0.01525 mm.
            Assert.Equal(4, Io("Pozice"));

            Control<Button>("btnDisconnect").PerformClick();
            Assert.Same(Resource(CommRed), indicator.Image);
            Assert.True(Gui.Pump(() => !Loop.IsAlive));
        }

        [Fact]
        public void ArrowsSetSpeedsOnPressAndStopOnRelease()
        {
            form.Show();
            var nahoru = Control<PictureBox>("pbNahoru");
            var vpravo = Control<PictureBox>("pbVpravo");

            Gui.Press(nahoru);
            // Up gives 967 with LanoSmer set, shown in label2. Release gives 0 and restores the
            // plain image.
            Assert.Equal((ushort)967, Io("LanoSpeed"));
            Assert.Equal(true, Io("LanoSmer"));
            Assert.Equal("967", Control<Label>("label2").Text);
            Assert.Same(Resource(Nahoru_down), nahoru.Image);
            Gui.Release(nahoru);
            Assert.Equal((ushort)0, Io("LanoSpeed"));
            Assert.Same(Resource(Nahoru), nahoru.Image);

            Gui.Press(vpravo);
            // Right gives the trolley 1289, shown in label1, and the rope 966. Releasing stops
            // both, so label2 reads 0 as well.
            Assert.Equal((ushort)1289, Io("PosuvSpeed"));
            Assert.Equal(true, Io("PosuvSmer"));
            // The rope is synchronised with the trolley: the same 20 mm/s.
            Assert.Equal((ushort)966, Io("LanoSpeed"));
            Assert.Equal("1289", Control<Label>("label1").Text);
            Assert.Same(Resource(Vpravo_down), vpravo.Image);
            Gui.Release(vpravo);
            Assert.Equal((ushort)0, Io("PosuvSpeed"));
            Assert.Equal("0", Control<Label>("label2").Text);
            Assert.Same(Resource(Vpravo), vpravo.Image);

            Gui.Press(Control<PictureBox>("pbDolu"));
            // Down clears LanoSmer. Left clears both PosuvSmer and LanoSmer, whereas on MainForm
            // left sets PosuvSmer.
            Assert.Equal(false, Io("LanoSmer"));
            Assert.Same(Resource(Dolu_down), Control<PictureBox>("pbDolu").Image);
            Gui.Release(Control<PictureBox>("pbDolu"));
            Gui.Press(Control<PictureBox>("pbVlevo"));
            Assert.Equal(false, Io("PosuvSmer"));
            Assert.Equal(false, Io("LanoSmer"));
            Assert.Same(Resource(Vlevo_down), Control<PictureBox>("pbVlevo").Image);
        }

        [Fact]
        public void CentreTogglesMagnet()
        {
            form.Show();
            var stred = Control<PictureBox>("pbStred");

            Gui.Press(stred);
            Gui.Release(stred);
            Assert.Equal(true, Io("Magnet"));
            Assert.Same(Resource(Stred_on), stred.Image);

            Gui.Press(stred);
            Gui.Release(stred);
            Assert.Equal(false, Io("Magnet"));
            Assert.Same(Resource(Stred), stred.Image);
        }

        [Fact]
        public void RopeCheckboxDrivesRopeEnableOutput()
        {
            form.Show();
            // Checked before Start, so the loop's first writes set bit value 4 of register 8.
            // Unchecking it later clears the bit while the loop runs, with no new Start.
            Control<CheckBox>("checkBox2").Checked = true;
            Control<Button>("btnConnect").PerformClick();

            // Register 8 carries the digital outputs; the rope enable is output 2.
            Assert.True(Gui.Pump(() => (HoldingRegister(8) & 4) == 4));
            Control<CheckBox>("checkBox2").Checked = false;
            Assert.True(Gui.Pump(() => (HoldingRegister(8) & 4) == 0));
            Control<Button>("btnDisconnect").PerformClick();
        }

        [Fact]
        public void WebServerServesControlPanelFromModule()
        {
            form.Show();
            // The server looks for Web beside the program, which here is the test host.
            Gui.Call(Gui.Get(form, "FWebServer"), "set_WebFolder", Path.GetFullPath("Web"));
            // WebFolder is pointed through its setter at the output folder's Web copy before
            // Start.
            Control<Button>("btnHTTPstart").PerformClick();
            Assert.True(Gui.Pump(Gui.WebServerAnswers));

            string page = Gui.Http("GET", "/controlpanel.htm");
            // The page reads the module's inputs live: AI1 is 255 and no digital input is set, so
            // nothing is checked.
            Assert.StartsWith("HTTP/1.1 200 Ok", page);
            Assert.Contains("AI1: 255<br>", page);
            Assert.DoesNotContain("checked", page);

            // The body comes after the headers, in a later segment.
            page = Gui.Http("POST", "/controlpanel.htm", "DO1=1&DO3=1&AO1=1001&AO2=0&AO3=0&AO4=0", true);
            // The answer to a POST whose body arrives late still shows the page. AO1=1001 reaches
            // register 9 as 1000, the same packing ModbusLibraryTests expects from
            // RefreshMomentum.
            Assert.Contains("AI6: 5<br>", page);
            Assert.Equal(1000, HoldingRegister(9));

            // An unknown file and a path climbing out of Web both get 404.
            Assert.StartsWith("HTTP/1.1 404", Gui.Http("GET", "/missing.htm"));
            Assert.StartsWith("HTTP/1.1 404", Gui.Http("GET", "/../xunit.runner.json"));
            // A file that another request is reading is served as well.
            File.WriteAllText("Web/served.txt", "served");
            // The file is held open for reading while the server serves it.
            using (File.OpenRead("Web/served.txt"))
                Assert.EndsWith("\nserved", Gui.Http("GET", "/served.txt"));
            File.Delete("Web/served.txt");
            Assert.Contains(">controlpanel.htm</a>", Gui.Http("GET", "/"));

            ((ModbusServer)Gui.Get(form, "FServer")).ShutdownServer();
            // With the form's server shut down, the exchange fails. The request gets 500, and
            // HTTPErrors.log gets an entry with code 7, the connect error seen in
            // ModbusLibraryTests.
            Assert.StartsWith("HTTP/1.1 500", Gui.Http("GET", "/controlpanel.htm"));
            Assert.Contains("7 - ", File.ReadAllText("HTTPErrors.log"));

            Control<Button>("btnHTTPstop").PerformClick();
            Assert.False(Gui.Listening(80));
        }

        [Fact]
        public void ClosingStopsWebServerLoopAndModbusServer()
        {
            form.Show();
            Control<Button>("btnConnect").PerformClick();
            Control<Button>("btnHTTPstart").PerformClick();
            Assert.True(Gui.Pump(Gui.WebServerAnswers));

            // Close alone ends the loop, the web server and the form's own Modbus server.
            form.Close();

            Assert.True(Gui.Pump(() => !Loop.IsAlive));
            Assert.False(Gui.Listening(80));
            Assert.False(Gui.Listening(502));
        }
    }
}
