using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ModbusLibrary
{
    /// <summary>
    /// Class to handle the modbus server.
    /// </summary>
    public class ModbusServer
    { 
        /// <summary>
        /// Imports the function to create server with given Port, maximum count of clients that can be connected
        /// and counts of discrete inpits, coils, input regists, holding registers.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "NewServer", CharSet = CharSet.Unicode)]
        protected static extern IntPtr DllNewServer(ushort Port, ushort MaxClients, 
            ushort nDiscreteInputs, ushort nCoils, ushort nInputRegisters, ushort nHoldingRegisters);
        /// <summary>
        /// Imports the function to establish established server.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "EstablishServer", CharSet = CharSet.Unicode)]
        protected static extern ushort DllEstablishServer(IntPtr Server);
        /// <summary>
        /// Imports the function to shutdown established server.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ShutdownServer", CharSet = CharSet.Unicode)]
        protected static extern int DllShutdownServer(IntPtr Server);
        /// <summary>
        /// Imports the function to destroy server.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "DestroyServer", CharSet = CharSet.Unicode)]
        protected static extern int DllDestroyServer(IntPtr Server);
        /// <summary>
        /// Event to store errors from multithreading.
        /// </summary>
        public event EventHandler OnError
        {
            // Synchronized locks on the instance, so handlers added or removed from different
            // threads do not overwrite each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                FOnError += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                FOnError -= value;
            }
        }
        /// <summary>
        /// Getter/Setter method.
        /// </summary>
        public bool EventInvalidCreation
        {
            get
            {
                return FErrorEventInvalid;
            }
            set
            {
                FErrorEventInvalid = value;
            }
        }
        /// <summary>
        /// Method to store errors from multithreading.
        /// </summary>
        protected virtual void DoOnError(EventArgs e)
        {
            // The cast assumes ErrorEventArgs. Unlike the client, no error flag is kept here.
            ErrorEventArgs current = (ErrorEventArgs)e;
            // Code 100 reaches subscribers only when EventInvalidCreation is true.
            if (!FErrorEventInvalid && (current.ErrorCode == (ushort)Modbus.Chyby.EL_INVALID_CREATION)) return;
            EventHandler handler = FOnError;
            if (handler != null) handler(this, e);
        }
        /// <summary>
        /// Variable to store server handle.
        /// </summary>
        private IntPtr FHandle;
        /// <summary>
        /// Nessesary for OnError Event.
        /// </summary>
        private EventHandler FOnError = null;
        /// <summary>
        /// Variable to store whether do toss inovalid creation messages.
        /// </summary>
        private bool FErrorEventInvalid = false;
        /// <summary>
        /// Constructor for ModbusServer class.
        /// </summary>
        /// <param name="Port">Port of the server(storage for coils, holding registers, etc.)./</param>
        /// <param name="MaxClients">Maximum count of clients that can be connected at the same time.</param>
        /// <param name="nDiscreteInputs">Discrete inputs count.</param>
        /// <param name="nCoils">Coils count.</param>
        /// <param name="nInputRegisters">Input registers count.</param>
        /// <param name="nHoldingRegisters">Holding registers count.</param>
        public ModbusServer(ushort Port, ushort MaxClients, ushort nDiscreteInputs, ushort nCoils, ushort nInputRegisters, ushort nHoldingRegisters)
        {
            ushort errornumber = 0;
            try
            {
                // The constructor both creates and starts the server. Establishing is attempted
                // only if creation reported no error.
                FHandle = DllNewServer(Port, MaxClients, nDiscreteInputs, nCoils, nInputRegisters, nHoldingRegisters);
                FOnError = null;
                FErrorEventInvalid = false;
                errornumber = Modbus.LastServerError(FHandle);
                if (errornumber == 0)
                {
                    // The return value is ignored. The outcome is taken from LastServerError on
                    // the next line.
                    DllEstablishServer(FHandle);
                    errornumber = Modbus.LastServerError(FHandle);
                }
            }
            catch (Exception e)
            { FHandle = IntPtr.Zero; DoOnError(new ErrorEventArgs(0, e.Message)); }
            // A nonzero code from either step destroys the handle, so later calls report code 100.
            if (errornumber != 0)
            { if (FHandle != IntPtr.Zero) DllDestroyServer(FHandle); FHandle = IntPtr.Zero; DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Another constructor for ModbusServer class(Default port and maximum clients count).
        /// </summary>
        /// <param name="nDiscreteInputs">Discrete inputs count.</param>
        /// <param name="nCoils">Coils count.</param>
        /// <param name="nInputRegisters">Input registers count.</param>
        /// <param name="nHoldingRegisters">Holding registers count.</param>
        public ModbusServer(ushort nDiscreteInputs, ushort nCoils, ushort nInputRegisters, ushort nHoldingRegisters)
            : this(502, 5, nDiscreteInputs, nCoils, nInputRegisters, nHoldingRegisters)
        { }
        /// <summary>
        /// Another constructor for ModbusServer class(Default storages).
        /// </summary>
        public ModbusServer()
            : this(502, 5, 16, 16, 8, 8)
        { }
        /// <summary>
        /// Destructor.
        /// </summary>
        ~ModbusServer()
        {
            // This runs on the finalizer thread. If the handle is already zero, OnError
            // subscribers are called from that thread with code 100.
            DestroyServer();
            FHandle = IntPtr.Zero;
            FOnError = null;
        }
        /// <summary>
        /// Establishes server.
        /// </summary>
        public void EstablishServer()
        {
            ushort errornumber = 0;
            try
            {
                // The server can be established again after ShutdownServer, as long as the handle
                // is still live.
                if (FHandle != IntPtr.Zero)
                { DllEstablishServer(FHandle); errornumber = Modbus.LastServerError(FHandle); }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            {
                DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber)));
            }
        }
        /// <summary>
        /// Shutdowns established server.
        /// </summary>
        public void ShutdownServer()
        {
            ushort errornumber = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                { DllShutdownServer(FHandle); errornumber = Modbus.LastServerError(FHandle); }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            {
                DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber)));
            }
        }
        /// <summary>
        /// Destroys the server.
        /// </summary>
        private void DestroyServer()
        {
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    DllDestroyServer(FHandle);
                    // Zeroing the handle keeps a second destroy from passing the same handle to
                    // the native library again.
                    FHandle = IntPtr.Zero;
                }
                else
                {
                    DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Server is not created properly."));
                }
            }
            catch (Exception e)
            {
                DoOnError(new ErrorEventArgs(0, e.Message));
            }
        }
    }
}
