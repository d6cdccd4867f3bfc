using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ModbusLibrary
{
    /// <summary>
    /// Class to handle the modbus client.
    /// </summary>
    public class ModbusClient
    {
        /// <summary>
        /// Imports the function to create client with given IP address and port.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "NewClient", CharSet = CharSet.Unicode)]
        protected static extern IntPtr DllNewClient([MarshalAs(UnmanagedType.LPStr)] string IP, ushort Port);
        /// <summary>
        /// Imports the function to destroy client.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "DestroyClient", CharSet = CharSet.Unicode)]
        protected static extern int DllDestroyClient(IntPtr Client);
        /// <summary>
        /// Imports the function to connect client to server.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ConnectClient", CharSet = CharSet.Unicode)]
        protected static extern int DllConnectClient(IntPtr Client);
        /// <summary>
        /// Imports the function to disconnect client from server.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "DisconnectClient", CharSet = CharSet.Unicode)]
        protected static extern int DllDisconnectClient(IntPtr Client);
        /// <summary>
        /// Imports the function to write to coil.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "WriteCoil", CharSet = CharSet.Unicode)]
        protected static extern int DllWriteCoil(IntPtr client, ushort number, bool stateon);
        /// <summary>
        /// Imports the function to read from coil.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ReadCoil", CharSet = CharSet.Unicode)]
        protected static extern unsafe int DllReadCoil(IntPtr client, ushort number, bool* stateon);
        /// <summary>
        /// Imports the function to write to holding register.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "WriteHoldingRegister", CharSet = CharSet.Unicode)]
        protected static extern int DllWriteHoldingRegister(IntPtr client, ushort number, ushort value);
        /// <summary>
        /// Imports the function to read from holding register.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ReadHoldingRegister", CharSet = CharSet.Unicode)]
        protected static extern unsafe int DllReadHoldingRegister(IntPtr client, ushort number, ushort* value);
        /// <summary>
        /// Imports the function to read coils.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ReadCoils", CharSet = CharSet.Unicode)]
        protected static extern unsafe int DllReadCoils(IntPtr client, ushort from, ushort count, bool** stateons);
        /// <summary>
        /// Imports the function to read holding registers.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ReadHoldingRegisters", CharSet = CharSet.Unicode)]
        protected static extern unsafe int DllReadHoldingRegisters(IntPtr client, ushort from, ushort count, ushort** values);
        /// <summary>
        /// Imports the function to read discrete inputs.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ReadDiscreteInputs", CharSet = CharSet.Unicode)]
        protected static extern unsafe int DllReadDiscreteInputs(IntPtr client, ushort from, ushort count, bool** stateons);
        /// <summary>
        /// Imports the function to read input registers.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "ReadInputRegisters", CharSet = CharSet.Unicode)]
        protected static extern unsafe int DllReadInputRegisters(IntPtr client, ushort from, ushort count, ushort** values);
        /// <summary>
        /// Imports the function to write to coils.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "WriteCoils", CharSet = CharSet.Unicode)]
        protected static extern int DllWriteCoils(IntPtr client, ushort from, ushort count, bool[] stateon);
        /// <summary>
        /// Imports the function to write holding registers.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "WriteHoldingRegisters", CharSet = CharSet.Unicode)]
        protected static extern int DllWriteHoldingRegisters(IntPtr client, ushort from, ushort count, ushort[] values);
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
            // The cast assumes every caller passes ErrorEventArgs. Any other EventArgs throws
            // InvalidCastException here.
            ErrorEventArgs current = (ErrorEventArgs)e;
            // This is set before the filter below, so even a suppressed code-100 error makes
            // RefreshMomentum return true.
            FMomentumError = true;
            // Code 100 reaches subscribers only when EventInvalidCreation is true.
            if (!FErrorEventInvalid && (current.ErrorCode == (ushort)Modbus.Chyby.EL_INVALID_CREATION)) return;
            EventHandler handler = FOnError;
            if (handler != null) handler(this, e);
        }
        /// <summary>
        /// Variable to store client handle.
        /// </summary>
        private IntPtr FHandle = IntPtr.Zero;
        /// <summary>
        /// Nessesary for OnError Event.
        /// </summary>
        private EventHandler FOnError = null;
        /// <summary>
        /// Variable to store whether do toss inovalid creation messages.
        /// </summary>
        private bool FErrorEventInvalid = false;
        /// <summary>
        /// Whether an error occurred since the last refresh.
        /// </summary>
        private bool FMomentumError = false;
        /// <summary>
        /// Constructor for ModbusClient class.
        /// </summary>
        /// <param name="IP">IP adress of the server.</param>
        /// <param name="Port">Port of the server.</param>
        public ModbusClient(string IP, ushort Port)
        {
            ushort errornumber = 0;
            try
            {
                FHandle = DllNewClient(IP, Port);
                FOnError = null;
                FErrorEventInvalid = false;
                // The error is read through the newly created handle. A nonzero code destroys the
                // handle, so every later call reports code 100 instead of using it.
                errornumber = Modbus.LastClientError(FHandle);
            }
            catch (Exception e)
            { FHandle = IntPtr.Zero; DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            { if (FHandle != IntPtr.Zero) DllDestroyClient(FHandle); FHandle = IntPtr.Zero; DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Another constructor for ModbusClient class(Default server parameters).
        /// </summary>
        public ModbusClient()
            : this("127.0.0.1", 502)
        { }
        /// <summary>
        /// Destructor.
        /// </summary>
        ~ModbusClient()
        {
            // This runs on the finalizer thread. If the handle is already zero, OnError
            // subscribers are called from that thread with code 100.
            DestroyClient();
            FHandle = IntPtr.Zero;
            FOnError = null;
        }
        /// <summary>
        /// Disconnects the client from server.
        /// </summary>
        public void DisconnectClient()
        {
            ushort errornumber = 0;
            try
            {
                // Every operation follows one shape: call native code only with a live handle,
                // ignore its return value, take the status from LastClientError, and report
                // exceptions with code 0.
                if (FHandle != IntPtr.Zero)
                { DllDisconnectClient(FHandle); errornumber = Modbus.LastClientError(FHandle); }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            {
                DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber)));
            }
        }
        /// <summary>
        /// Connects the client to the server.
        /// </summary>
        public void ConnectClient()
        {
            ushort errornumber = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                { DllConnectClient(FHandle); errornumber = Modbus.LastClientError(FHandle); }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            {
                DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber)));
            }
        }
        /// <summary>
        /// Destroys the client.
        /// </summary>
        private void DestroyClient()
        {
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    DllDestroyClient(FHandle);
                    // Zeroing the handle keeps a second destroy from passing the same handle to
                    // the native library again.
                    FHandle = IntPtr.Zero;
                }
                else
                {
                    DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly."));
                }
            }
            catch (Exception e)
            {
                DoOnError(new ErrorEventArgs(0, e.Message));
            }

        }
        /// <summary>
        /// Writes the state to the coil.
        /// </summary>
        /// <param name="Number">Number of the coil.</param>
        /// <param name="StateOn">Which state to write: true/false.</param>
        public void WriteCoil(ushort Number, bool StateOn)
        {
            ushort errornumber = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    DllWriteCoil(FHandle, Number, StateOn);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            {
                DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber)));
            }
        }
        /// <summary>
        /// Reads the state from the coil.
        /// </summary>
        /// <param name="Number">Number of the coil.</param>
        /// <param name="StateOn">Variable to get the state.</param>
        public unsafe void ReadCoil(ushort Number, ref bool StateOn)
        {
            ushort errornumber = 0;
            bool _StateOn = false;
            // The output is reset first, so a skipped or failed read leaves false rather than the
            // caller's old value.
            StateOn = false;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // The native function writes into a stack local. Success is judged only by
                    // LastClientError afterwards.
                    DllReadCoil(FHandle, Number, &_StateOn);
                    StateOn = _StateOn;
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Writes the value to the holding register.
        /// </summary>
        /// <param name="Number">Number of the holding register.</param>
        /// <param name="Value">Value to write.</param>
        public void WriteHoldingRegister(ushort Number, ushort Value)
        {
            ushort errornumber = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    DllWriteHoldingRegister(FHandle, Number, Value);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0)
            {
                DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber)));
            }
        }
        /// <summary>
        /// Reads the value from the holding register.
        /// </summary>
        /// <param name="Number">Number of the holding register.</param>
        /// <param name="Value">Variable to get the value.</param>
        public unsafe void ReadHoldingRegister(ushort Number, ref ushort Value)
        {
            ushort errornumber = 0;
            ushort _Value = 0;
            // The output is reset first, so a skipped or failed read leaves 0 rather than the
            // caller's old value.
            Value = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    DllReadHoldingRegister(FHandle, Number, &_Value);
                    Value = _Value;
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Reads states of mulitple coils.
        /// </summary>
        /// <param name="From">From which coil to read.</param>
        /// <param name="Count">How many coils to read.</param>
        /// <param name="StateOns">The list to store the values.</param>
        public unsafe void ReadCoils(ushort From, ushort Count, ref bool[] StateOns)
        {
            ushort errornumber = 0;
            ushort i = 0;
            bool* _StateOns;
            // A caller-supplied array is reused as it is. It must hold at least Count elements, or
            // the loop throws IndexOutOfRangeException, which is caught and reported with code 0.
            if (StateOns == null)
                StateOns = new bool[Count];
            for (i = 0; i < Count; i++) StateOns[i] = false;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // One byte is allocated per coil, so Count = 16 allocates 16 bytes. The native
                    // function gets the address of the pointer, so the pointer read and freed
                    // below is whatever it holds after the call.
                    _StateOns = (bool*)Marshal.AllocHGlobal(Count).ToPointer();
                    DllReadCoils(FHandle, From, Count, &_StateOns);
                    for (i = 0; i < Count; i++)
                        StateOns[i] = ((sbyte*)_StateOns)[i] != 0;
                    Marshal.FreeHGlobal((IntPtr)_StateOns);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Reads values multiple holding registers.
        /// </summary>
        /// <param name="From">From which holding register to read.</param>
        /// <param name="Count">How many holding registers to read.</param>
        /// <param name="Values">The list to store the values.</param>
        public unsafe void ReadHoldingRegisters(ushort From, ushort Count, ref ushort[] Values)
        {
            ushort errornumber = 0;
            ushort i = 0;
            ushort* _Values;
            // A caller-supplied array is reused as it is. It must hold at least Count elements, or
            // the loop throws and the exception is reported with code 0.
            if (Values == null)
            { Values = new ushort[Count]; }
            for (i = 0; i < Count; i++) Values.SetValue((ushort)0, i);
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // Two bytes are allocated per register, so Count = 12 allocates 24 bytes. The
                    // native call may replace the pointer through its address.
                    _Values = (ushort*)Marshal.AllocHGlobal(2 * Count).ToPointer();
                    DllReadHoldingRegisters(FHandle, From, Count, &_Values);
                    for (i = 0; i < Count; i++)
                        Values.SetValue(_Values[i], i);
                    Marshal.FreeHGlobal((IntPtr)_Values);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Reads states of mulitple discrete inputs.
        /// </summary>
        /// <param name="From">From which discrete input to read.</param>
        /// <param name="Count">How many discrete inputs to read.</param>
        /// <param name="StateOns">The list to store the states.</param>
        public unsafe void ReadDiscreteInputs(ushort From, ushort Count, ref bool[] StateOns)
        {
            ushort errornumber = 0;
            ushort i = 0;
            bool* _StateOns;
            if (StateOns == null)
                StateOns = new bool[Count];
            for (i = 0; i < Count; i++) StateOns[i] = false;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // One byte is allocated per input. Any nonzero byte is read back as true.
                    _StateOns = (bool*)Marshal.AllocHGlobal(Count).ToPointer();
                    DllReadDiscreteInputs(FHandle, From, Count, &_StateOns);
                    for (i = 0; i < Count; i++)
                        StateOns[i] = ((sbyte*)_StateOns)[i] != 0;
                    Marshal.FreeHGlobal((IntPtr)_StateOns);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Reads values multiple input registers.
        /// </summary>
        /// <param name="From">From which input register to read.</param>
        /// <param name="Count">How many input registers to read.</param>
        /// <param name="Values">The list to store the values.</param>
        public unsafe void ReadInputRegisters(ushort From, ushort Count, ref ushort[] Values)
        {
            ushort errornumber = 0;
            ushort i = 0;
            ushort* _Values;
            if (Values == null)
                Values = new ushort[Count];
            for (i = 0; i < Count; i++) Values[i] = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // Two bytes are allocated per register, so Count = 6 allocates 12 bytes.
                    _Values = (ushort*)Marshal.AllocHGlobal(2 * Count).ToPointer();
                    DllReadInputRegisters(FHandle, From, Count, &_Values);
                    for (i = 0; i < Count; i++)
                        Values[i] = _Values[i];
                    Marshal.FreeHGlobal((IntPtr)_Values);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Write states to multiple coils.
        /// </summary>
        /// <param name="From">From which coil to write.</param>
        /// <param name="Count">How many coils to write.</param>
        /// <param name="StateOns">The list that contains the values to write.</param>
        public void WriteCoils(ushort From, ushort Count, bool[] StateOns)
        {
            ushort errornumber = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // The managed array is marshalled as it is. Count is passed separately and is
                    // not compared with the array's length.
                    DllWriteCoils(FHandle, From, Count, StateOns);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Writes values to multiple holding registers.
        /// </summary>
        /// <param name="From">From which holding register to write.</param>
        /// <param name="Count">How many holding registers to write.</param>
        /// <param name="Values">The list that contains the values to write.</param>
        public void WriteHoldingRegisters(ushort From, ushort Count, ushort[] Values)
        {
            ushort errornumber = 0;
            try
            {
                if (FHandle != IntPtr.Zero)
                {
                    // The managed array is marshalled as it is. Count is passed separately and is
                    // not compared with the array's length.
                    DllWriteHoldingRegisters(FHandle, From, Count, Values);
                    errornumber = Modbus.LastClientError(FHandle);
                }
                else
                { DoOnError(new ErrorEventArgs((ushort)Modbus.Chyby.EL_INVALID_CREATION, "Client is not created properly.")); }
            }
            catch (Exception e)
            { DoOnError(new ErrorEventArgs(0, e.Message)); }
            if (errornumber != 0) { DoOnError(new ErrorEventArgs(errornumber, Modbus.GetErrorMessage(errornumber))); }
        }
        /// <summary>
        /// Gets the state from the momentum robot and writes all the states to it.
        /// </summary>
        /// <param name="DigitalOutputs">Digital outputs state.</param>
        /// <param name="AnalogOutputs">Analog outputs state</param>
        /// <param name="DigitalInputs">Digital inputs state</param>
        /// <param name="AnalogInputs">Analog inputs state</param>
        /// <returns>Whether an error occurred during the refresh.</returns>
        public bool RefreshMomentum(bool[] DigitalOutputs, ushort[] AnalogOutputs, ref bool[] DigitalInputs, ref ushort[] AnalogInputs)
        {
            // act collects the eight digital outputs as a bit mask written to word 7.
            ushort i = 0, act = 0, input = 0;
            ushort[] buffer = new ushort[12];
            // The flag is cleared here, so the return value reflects only errors raised during
            // this refresh.
            FMomentumError = false;
            // check whether the sizes are correct
            if ((DigitalOutputs.Length != 8) || (AnalogOutputs.Length != 4) || (DigitalInputs.Length != 8) || (AnalogInputs.Length != 6))
            { DoOnError(new ErrorEventArgs(0, "RefresMomentum: Wrong sizes of parameters.")); return FMomentumError; }
            // Fill the actors
            for (i = 0; i < 8; i++)
                if ((bool)DigitalOutputs.GetValue(i)) act |= (ushort)(1 << i);
            // Words 0 to 6 are always these constants. Only words 7 to 11 depend on the arguments.
            buffer.SetValue((ushort)32768, 0);
            buffer.SetValue((ushort)32768, 1);
            buffer.SetValue((ushort)255, 2);
            buffer.SetValue((ushort)0, 3);
            buffer.SetValue((ushort)0, 4);
            buffer.SetValue((ushort)0, 5);
            buffer.SetValue((ushort)0, 6);
            buffer.SetValue(act, 7);
            // The mask 0x7FFE clears bit 15 and bit 0. For example, 0xFFFF becomes 0x7FFE (32766)
            // and 1001 becomes 1000.
            buffer.SetValue((ushort)((ushort)AnalogOutputs.GetValue(0) & 0x7FFE), 8);
            buffer.SetValue((ushort)((ushort)AnalogOutputs.GetValue(1) & 0x7FFE), 9);
            buffer.SetValue((ushort)((ushort)AnalogOutputs.GetValue(2) & 0x7FFE), 10);
            buffer.SetValue((ushort)((ushort)AnalogOutputs.GetValue(3) & 0x7FFE), 11);
            // Both the write and the read cover the 12 registers starting at 1. The read
            // overwrites buffer in place, so the words after it are the module's reply, not what
            // was sent.
            WriteHoldingRegisters(1, 12, buffer);
            ReadHoldingRegisters(1, 12, ref buffer);
            // After the read, word 1 holds the digital inputs as bits and words 2 to 7 hold the
            // six analog inputs.
            input = (ushort)buffer.GetValue(1);
            for (i = 0; i < 8; i++)
                DigitalInputs.SetValue((input & (1 << i)) == (1 << i), i);
            for (i = 0; i < 6; i++)
                AnalogInputs.SetValue((ushort)buffer.GetValue(2 + i), i);
            // This is true if DoOnError ran since the start of the refresh, including suppressed
            // code-100 errors.
            return FMomentumError;
        }
    }
}
