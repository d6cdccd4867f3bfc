using System;
using System.Runtime.InteropServices;

namespace ModbusLibrary
{
    /// <summary>
    /// Owns one native server handle. A zero handle means creation or start failed, or the server
    /// was destroyed; every operation checks for it first.
    /// </summary>
    public class ModbusServer
    {
        #region Server Handle
        
        /// <summary>
        /// Set to zero after any failure in the constructor and after destroy, so later calls
        /// report code 100 instead of passing a stale handle.
        /// </summary>
        private IntPtr FHandle;
        #endregion

        #region OnError Event

        /// <summary>
        /// This event will raise when any error occurs in module or user code. Normally it happens for invalid values for different methods.
        /// </summary>
        public event EventHandler OnError;
        /// <summary>
        /// Flag shows whether invalid creation of server object must raise an error. If false any error in method "EstablishServer" might raise an error. Default value is false.
        /// </summary>
        private bool FErrorEventInvalid;
        /// <summary>
        /// Flag shows whether invalid creation of server object must raise an error. If false any error in method "EstablishServer" might raise an error. Default value is false.
        /// </summary>
        public bool EventInvalidCreation
        {
            get { return FErrorEventInvalid; }
            set { FErrorEventInvalid = value; }
        }
        /// <summary>
        /// This method will raise an "OnError" event. Overrider the method if yo uwant to change the action
        /// </summary>
        /// <param name="e">Just call the base method to raise the event</param>
        protected virtual void DoOnError(EventArgs e)
        {
            // The cast assumes every caller passes ErrorEventArgs; any other EventArgs type throws
            // here.
            ErrorEventArgs ev=(ErrorEventArgs) e;
            // Code 100 means the handle is zero. It reaches subscribers only when
            // EventInvalidCreation is true; other codes always reach them.
            if ((FErrorEventInvalid) || (ev.ErrorCode != (ushort)Modbus.Chyby.EL_INVALID_CREATION))
            {
                EventHandler handler = OnError;
                if (handler != null) handler(this, e);
            }
        }
        #endregion

        #region internal private parameters
        private ushort nDiscreteInputs;
        private ushort nCoils;
        private ushort nInputRegisters;
        private ushort nHoldingRegisters;
        #endregion

        #region DLL Calls
        /// <summary>
        /// Fumction in dll will create a new server
        /// </summary>
        /// <param name="Port">Modbus port number</param>
        /// <param name="MaxClients">Maximum clients can connect to the server at the same time</param>
        /// <param name="nDiscreteInputs">Number of discrete inputs</param>
        /// <param name="nCoils">Number of coils</param>
        /// <param name="nInputRegisters">Number of input registers (share space with holding registers)</param>
        /// <param name="nHoldingRegisters">Number of holding registers (share space with input registers)</param>
        /// <returns>A pointer to created server</returns>
        [DllImport("ModbusLibrary.dll", EntryPoint = "NewServer", CharSet = CharSet.Unicode)]
        protected unsafe static extern IntPtr DllNewServer(ushort Port, ushort MaxClients, ushort nDiscreteInputs, ushort nCoils, ushort nInputRegisters, ushort nHoldingRegisters);

        /// <summary>
        /// Function in dll will start the server given by pointer.
        /// </summary>
        /// <param name="Server">Server pointer to a created server</param>
        /// <returns>Result of the operation, 0 is OK, and nonzero shows an error that could be any Winsock error.
        [DllImport("ModbusLibrary.dll", EntryPoint = "EstablishServer", CharSet = CharSet.Unicode)]
        protected unsafe static extern UInt16 DllEstablishServer(IntPtr Server);

        /// <summary>
        /// Function in dll will shutdown a given server.
        /// </summary>
        /// <param name="Server">Server pointer to an established active server</param>
        /// <returns>Result of the operation, 0 is OK, and nonzero shows an error that could be any Winsock error.</returns>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ShutdownServer", CharSet = CharSet.Unicode)]
        protected unsafe static extern int DllShutdownServer(IntPtr Server);

        /// <summary>
        /// This function will release the memory for a created server pointer.
        /// </summary>
        /// <param name="Server">Server Pointer to created server</param>
        /// <returns>Result of the operation, 0 is OK, and nonzero shows an error that could be any Winsock error.</returns>
        [DllImport("ModbusLibrary.dll", EntryPoint = "DestroyServer", CharSet = CharSet.Unicode)]
        protected unsafe static extern int DllDestroyServer(IntPtr Server);

        /// <summary>
        /// This function will send new update to all masters are connected to the server.
        /// </summary>
        /// <param name="Server">Server pointer to established active server.</param>
        /// <param name="Coils">Pointer to array contains 0/1 to modify coils.</param>
        /// <param name="DiscreteInputs">Pointer to array contains 0/1 to modify dicrete inputs.</param>
        /// <param name="HoldingRegisters">Pointer to array contains 16-bit values to modify holding registers.</param>
        /// <param name="InputRegisters">Pointer to array contains 16-bit values to modify input registers.</param>
        /// <returns>Result of the operation, 0 is OK, and nonzero shows an error that could be any Winsock error.</returns>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ChangeData", CharSet = CharSet.Unicode)]
        protected unsafe static extern int DllChangeData(IntPtr server, bool* discreteInputs, ushort[] inputRegisters, bool** coils, ushort** holdingRegisters);

        #endregion

        /// <summary>
        /// Constructor of server (with initializing module)
        /// </summary>
        /// <param name="Port">Modbus port number</param>
        /// <param name="MaxClients">Maximum clients can connect to the server at the same time</param>
        /// <param name="nDiscreteInputs">Number of discrete inputs</param>
        /// <param name="nCoils">Number of coils</param>
        /// <param name="nInputRegisters">Number of input registers (share space with holding registers)</param>
        /// <param name="nHoldingRegisters">Number of holding registers (share space with input registers)</param>
        public ModbusServer(ushort Port, ushort MaxClients, ushort nDiscreteInputs, ushort nCoils, ushort nInputRegisters, ushort nHoldingRegisters)
        {
            // Stays 0 when the native calls throw, so the catch block and the check below never
            // both report the same failure.
            ushort error = 0;
            try
            {
                FHandle = DllNewServer(Port, MaxClients, nDiscreteInputs, nCoils, nInputRegisters, nHoldingRegisters);
                // Clears handlers during construction; subscribers can only be added after the
                // constructor returns, so any error raised while constructing has no listener.
                OnError = null;
                FErrorEventInvalid = false;
                this.nDiscreteInputs = nDiscreteInputs;
                this.nCoils = nCoils;
                this.nInputRegisters = nInputRegisters;
                this.nHoldingRegisters = nHoldingRegisters;
                // The native create result is checked through the last error code, not the
                // returned pointer.
                error = Modbus.LastServerError(FHandle);
                if (error == 0)
                {
                    // The server is started straight away, so a constructed object is already
                    // listening unless an error was reported.
                    DllEstablishServer(FHandle);
                    error = Modbus.LastServerError(FHandle);
                }
            }
            catch (Exception ex)
            {
                FHandle = IntPtr.Zero;
                DoOnError(new ErrorEventArgs(0, ex.Message));
            }

            if (error != 0)
            {
                // On a failed start the native object is destroyed and the handle dropped.
                if (FHandle != IntPtr.Zero) DllDestroyServer(FHandle);
                FHandle = IntPtr.Zero;
                DoOnError(new ErrorEventArgs(error,Modbus.GetErrorMessage(error)));
            }
        }

        /// <summary>
        /// Constructor of server (with initializing module)
        /// </summary>
        /// <param name="nDiscreteInputs">Number of discrete inputs</param>
        /// <param name="nCoils">Number of coils</param>
        /// <param name="nInputRegisters">Number of input registers (share space with holding registers)</param>
        /// <param name="nHoldingRegisters">Number of holding registers (share space with input registers)</param>
        public ModbusServer(ushort nDiscreteInputs, ushort nCoils, ushort nInputRegisters, ushort nHoldingRegisters)
            : this(502,5,nDiscreteInputs,nCoils,nInputRegisters,nHoldingRegisters)
        {}

        /// <summary>
        /// Constructor of server (with initializing module)
        /// </summary>
        public ModbusServer()
            : this(502, 5, 16, 16, 8, 8)
        { }
        
        /// <summary>
        /// Destructor of server, This destructor will call DestroyServer method.
        /// </summary>
        ~ModbusServer()
        {
            // Runs on the finalizer thread, so OnError handlers may be invoked there; with a zero
            // handle this raises code 100, which is filtered unless EventInvalidCreation is true.
            DestroyServer();
            FHandle = IntPtr.Zero;
            // Clearing the event here has no effect on other objects; it only drops references
            // held by this one.
            OnError = null;
        }
        
        /// <summary>
        /// Start listening to requests from outside the module
        /// </summary>
        public void EstablishServer()
        {
            ushort error = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // The return value is ignored; success is judged only by LastServerError.
                    DllEstablishServer(FHandle);
                    error = Modbus.LastServerError(FHandle);
                }
                else DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly."));
            }
            catch (Exception ex)
            {
                DoOnError(new ErrorEventArgs(0, ex.Message));
            }

            if (error != 0)
            {
                DoOnError(new ErrorEventArgs(error,Modbus.GetErrorMessage(error)));
            }
        }

        /// <summary>
        /// Stop listening to requests from outside the module
        /// </summary>
        public void ShutdownServer()
        {
            ushort error = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // As with establish, the native return value is ignored and LastServerError
                    // decides.
                    DllShutdownServer(FHandle);
                    error = Modbus.LastServerError(FHandle);
                }
                else DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly."));
            }
            catch (Exception ex)
            {
                DoOnError(new ErrorEventArgs(0, ex.Message));
            }

            if (error != 0)
            {
                DoOnError(new ErrorEventArgs(error, Modbus.GetErrorMessage(error)));
            }

        }
        /// <summary>
        /// This method will destroy the server in dll and release memory for server pointer
        /// </summary>
        private void DestroyServer()
        {
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    DllDestroyServer(FHandle);
                    // Cleared straight after the native destroy so a second call raises code 100
                    // instead of destroying the handle twice.
                    FHandle = IntPtr.Zero;
                }
                else DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly."));
            }
            catch (Exception ex)
            {
                DoOnError(new ErrorEventArgs(0, ex.Message));
            }
        }

        /// <summary>
        /// This function will change data in the server and will update data in all connected masters
        /// </summary>
        /// <param name="Coils">New Coils status</param>
        /// <param name="DiscreteInputs">New discrete inputs status</param>
        /// <param name="InputRegisters">New Values of input registers</param>
        /// <param name="HoldingRegisters">New Values of holding registers</param>
        public unsafe void ChangeData(ref bool[] Coils, bool[] DiscreteInputs, ref ushort[] HoldingRegisters, ushort[] InputRegisters)
        {
            ushort error = 0;
            ushort i = 0;
            if (Coils == null)
            {
                // A new array is created only when none is given; a caller's array shorter than
                // the stored count makes SetValue throw before any native call.
                Coils = new bool[nCoils];
            }
            // The coil and holding-register arrays are zeroed before any check of the handle, so a
            // caller gets all-false and all-zero values even when no server exists.
            for (i = 0; i < nCoils; i++)
            {
                // The count used here is the stored count, not Coils.Length, so a longer array
                // keeps its extra items unchanged.
                Coils.SetValue(false, i);
            }
            if (HoldingRegisters == null)
            {
                HoldingRegisters = new ushort[nHoldingRegisters];
            }
            for (i = 0; i < nHoldingRegisters; i++)
            {
                HoldingRegisters.SetValue((ushort)0, i);
            }
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // Buffer sizes are in bytes: one byte per bool and two per register, so 8
                    // holding registers need 16 bytes.
                    bool* coils = (bool*)Marshal.AllocHGlobal(nCoils).ToPointer();
                    ushort* holdingregisters = (ushort*)Marshal.AllocHGlobal(2*nHoldingRegisters).ToPointer();
                    bool* discreteinputs = (bool*)Marshal.AllocHGlobal(nDiscreteInputs).ToPointer();
                    try
                    {
                        // DiscreteInputs is read for exactly nDiscreteInputs items; a null or shorter
                        // array throws here and is reported with code 0.
                        for (i = 0; i < nDiscreteInputs; i++)
                        {
                            *(discreteinputs + i) = Convert.ToBoolean(DiscreteInputs.GetValue(i));
                        }
                        // The native call receives the addresses of the coils and holding-register
                        // pointers, so it may replace them; the copy-back loops and the frees below
                        // use whatever pointers it leaves there.
                        DllChangeData(FHandle, discreteinputs, InputRegisters, &coils, &holdingregisters);
                        for (i = 0; i < nCoils; i++)
                        {
                            Coils.SetValue(Convert.ToBoolean(*(coils + i)), i);
                        }
                        for (i = 0; i < nHoldingRegisters; i++)
                        {
                            HoldingRegisters.SetValue(*(holdingregisters + i), i);
                        }
                    }
                    finally
                    {
                        // The frees run also when anything above throws.
                        Marshal.FreeHGlobal((IntPtr)discreteinputs);
                        Marshal.FreeHGlobal((IntPtr)coils);
                        Marshal.FreeHGlobal((IntPtr)holdingregisters);
                    }
                    // The error code is read after the copy-back, so the arrays hold the returned
                    // values even when an error is then reported.
                    error = Modbus.LastServerError(FHandle);
                }
                else DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly."));
            }
            catch (Exception ex)
            {
                DoOnError(new ErrorEventArgs(0, ex.Message));
            }

            if (error != 0)
            {
                DoOnError(new ErrorEventArgs(error, Modbus.GetErrorMessage(error)));
            }
        }
    }
}
