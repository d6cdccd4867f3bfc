using System;
using System.Runtime.InteropServices;

namespace ModbusLibrary
{
    /// <summary>
    /// Class to store error messages from multithreading.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Both fields are set once in the constructor and are only read after that.
        /// </summary>
        private ushort FErrorCode;
        private string FMessage;
        /// <summary>
        /// Constructor, which sets the variables
        /// </summary>
        public ErrorEventArgs(ushort ErrorCode, string Message)
        {
            FErrorCode = ErrorCode; FMessage = Message;
        }
        /// <summary>
        /// Getter.
        /// </summary>
        public ushort ErrorCode
        {
            get
            {
                return FErrorCode;
            }
        }
        /// <summary>
        /// Getter.
        /// </summary>
        public string Message
        {
            get
            {
                return FMessage;
            }
        }
    }
    /// <summary>
    /// Class that contains some auxiliary functions.
    /// </summary>
    public static class Modbus
    {
        /// <summary>
        /// Enum for all possible errors while handling Modbus.
        /// </summary>
        public enum Chyby : byte
        {
            /// <summary>
            /// These are the codes the native library reports. Several names share a value
            /// (ES_ERROR_ADDRESS and ES_NEW_PARAMETERS are both 2), so turning a code back into a
            /// name gives only one of them.
            /// </summary>
            ES_ERROR_FUNCCODE = 1,
            ES_ERROR_ADDRESS = 2,
            ES_ERROR_DATA = 3,
            ES_ERROR_EXECUTION = 4,
            ES_NEW_PARAMETERS = 2,
            ES_ESTABLISH_SOCKET = 14,
            ES_ESTABLISH_RUNNING = 16,
            ES_ESTABLISH_NAMING = 17,
            ES_ESTABLISH_LISTENING = 18,
            ES_ESTABLISH_TREAD = 19,
            ES_HANDLING_ACCEPT = 20,
            ES_SEND_CONNECTION = 21,
            ES_SEND_PROBLEM = 22,
            ES_READ_CONNECTION = 23,
            ES_READ_PROBLEM = 24,
            ES_SHUTDOWN_STOPPED = 25,
            ES_RESPONSE_EXCEPTION = 26,
            ES_REQUEST_EXCEPTION = 27,
            ES_REQUEST_DISCONNECT = 28,
            EC_NEW_PARAMETERS = 1,
            EC_CONNECT_HOST = 4,
            EC_CONNECT_SOCKET = 5,
            EC_CONNECT_CONNECTED = 6,
            EC_CONNECT_PROBLEM = 7,
            EC_DISCONNECT_DISCONNECTED = 8,
            EC_SENDING_DISCONNECTED = 9,
            EC_SENDING_PROBLEM = 10,
            EC_READING_DISCONNECTED = 11,
            EC_READING_PROBLEM = 12,
            EC_REQUEST_EXCEPTION = 13,
            EC_ANSWER_EXCEPTION = 29,
            EC_ANSWER_DISCONNECT = 30,
            EC_SERVER_ERROR = 31,
            EC_SERVER_ERROR_FUNCCODE = 32,
            EC_SERVER_ERROR_ADDRESS = 33,
            EC_SERVER_ERROR_DATA = 34,
            EC_SERVER_ERROR_EXECUTION = 35,
            EC_PARSE_ERROR = 40,
            EL_INITIALIZE = 3,
            /// <summary>
            /// Zero means success. Every wrapper raises an error event only for a nonzero code.
            /// </summary>
            NO_ERRORS = 0,
            /// <summary>
            /// The wrappers raise 100 themselves when their handle is IntPtr.Zero. DoOnError drops
            /// it unless EventInvalidCreation is true.
            /// </summary>
            EL_INVALID_CREATION = 100
        }
        /// <summary>
        /// Imports function to get an error message from error code.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "GetErrorMessage", CharSet = CharSet.Unicode)]
        private static extern unsafe char* DllGetErrorMessage(ushort ErrorCode);
        /// <summary>
        /// Imports function to get last client error.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "LastClientError", CharSet = CharSet.Unicode)]
        private static extern int DllLastClientError(IntPtr Client);
        /// <summary>
        /// Imports function to get last server error.
        /// </summary>
        [DllImport("ModbusLibrary.dll", EntryPoint = "LastServerError", CharSet = CharSet.Unicode)]
        private static extern int DllLastServerError(IntPtr Server);
        /// <summary>
        /// Gets the error messge from the error code.
        /// </summary>
        public static unsafe string GetErrorMessage(ushort ErrorCode)
        {
            // The native text is read as ANSI, even though the import declares CharSet.Unicode and
            // a char* return.
            string result = "";
            try
            { result = Marshal.PtrToStringAnsi((IntPtr)DllGetErrorMessage(ErrorCode)); }
            catch (Exception e)
            { throw e; }
            return result;
        }
        /// <summary>
        /// Gets the last server error.
        /// </summary>
        public static ushort LastServerError(IntPtr Server)
        {
            ushort result = 0;
            // The native int is cast to ushort, so only its low 16 bits are kept as the error
            // code.
            try
            { result = (ushort)DllLastServerError(Server); }
            catch (Exception e)
            { throw e; }
            return result;
        }
        /// <summary>
        /// Gets the last client error.
        /// </summary>
        public static ushort LastClientError(IntPtr Client)
        {
            ushort result = 0;
            // The native int is cast to ushort, so only its low 16 bits are kept as the error
            // code.
            try
            { result = (ushort)DllLastClientError(Client); }
            catch (Exception e)
            { throw e; }
            return result;
        }

    }
}
