using System;

namespace CraneControl
{
    /// <summary>
    /// The crane's web control panel: MomentumControl's web server, with the form's Io in place of
    /// the module. Channels are those that IoState's comments give.
    /// </summary>
    internal class HTTPServer : MomentumControl.HTTPServer
    {
        private MainForm FForm;

        public HTTPServer(MainForm Form)
        {
            FForm = Form;
        }

        /// <summary>
        /// Hands the posted outputs to the form and takes the inputs from it. There is no
        /// exchange that can fail.
        /// </summary>
        protected override bool RefreshMomentum(bool[] DigitalOutputs, ushort[] AnalogOutputs, ref bool[] DigitalInputs, ref ushort[] AnalogInputs)
        {
            FForm.Io.Magnet = DigitalOutputs[0];
            FForm.Io.PosuvSmer = DigitalOutputs[1];
            FForm.Io.LanoSmer = DigitalOutputs[2];
            FForm.Io.LanoActive = DigitalOutputs[3];
            FForm.Io.PosuvSpeed = AnalogOutputs[0];
            FForm.Io.LanoSpeed = AnalogOutputs[1];

            DigitalInputs[0] = FForm.Io.MagnetCidlo;
            DigitalInputs[1] = FForm.Io.Cidlo1;
            DigitalInputs[2] = FForm.Io.Cidlo2;
            DigitalInputs[3] = FForm.Io.Cidlo3;
            DigitalInputs[4] = FForm.Io.Cidlo4;
            DigitalInputs[5] = FForm.Io.Cidlo5;
            DigitalInputs[6] = FForm.Io.KoleckoSensor;
            AnalogInputs[0] = (ushort)FForm.Io.Pozice;
            return false;
        }
    }
}
