/*
 * Tests ModbusLibrary directly, with a ModbusServer on port 1502 and a ModbusClient on 127.0.0.1.
 * The helpers hook every server's and client's OnError to one list, so each test can assert on the
 * codes raised and their order. The assembly attribute turns off parallel runs for the whole test
 * assembly, so tests binding ports 502, 80 and 1502 never overlap.
 */
using System.Collections.Generic;
using ModbusLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ModbusLibraryTests
    {
        const ushort Port = 1502;
        /// <summary>
        /// Filled in the order the errors are raised. xUnit makes a new instance for each test, so
        /// each test starts with an empty list.
        /// </summary>
        readonly List<ErrorEventArgs> errors = new List<ErrorEventArgs>();

        ModbusServer Server(ushort port = Port)
        {
            var server = new ModbusServer(port, 5, 8, 8, 12, 12);
            server.OnError += (s, e) => errors.Add((ErrorEventArgs)e);
            return server;
        }

        ModbusClient Client(string ip = "127.0.0.1")
        {
            var client = new ModbusClient(ip, Port);
            client.OnError += (s, e) => errors.Add((ErrorEventArgs)e);
            return client;
        }

        [Fact]
        public void ClientReadsAndWritesCoilsAndRegisters()
        {
            var server = Server();
            var client = Client();
            client.ConnectClient();
            client.WriteCoil(2, true);
            client.WriteHoldingRegister(12, 4321);
            client.WriteCoils(4, 3, new[] { true, false, true });
            client.WriteHoldingRegisters(1, 3, new ushort[] { 7, 8, 9 });
            bool coil = false;
            ushort register = 0;
            bool[] coils = null;
            ushort[] registers = null;
            client.ReadCoil(2, ref coil);
            // Register 12 reads back here, while reading register 13 raises code 33 in
            // ClientErrorsReachOnErrorWithCodeAndText.
            client.ReadHoldingRegister(12, ref register);
            // Addresses start at 1. Coil 2 is index 1 of the read, and WriteCoils(4, 3, ...) fills
            // indexes 3 to 5, giving false, true, false, true, false, true, false, false. Register
            // 4 was never written and reads 0.
            client.ReadCoils(1, 8, ref coils);
            client.ReadHoldingRegisters(1, 4, ref registers);
            client.DisconnectClient();
            server.ShutdownServer();

            Assert.Empty(errors);
            Assert.True(coil);
            Assert.Equal(4321, register);
            Assert.Equal(new[] { false, true, false, true, false, true, false, false }, coils);
            Assert.Equal(new ushort[] { 7, 8, 9, 0 }, registers);
        }

        [Fact]
        public void RefreshMomentumPacksOutputsAndUnpacksInputs()
        {
            var server = Server();
            var client = Client();
            // These are the sizes RefreshMomentum accepts: eight digital and six analog inputs.
            // Seven analog inputs fail in RefreshMomentumReportsWrongSizes.
            var digitalInputs = new bool[8];
            var analogInputs = new ushort[6];
            client.ConnectClient();
            // The eight digital outputs pack into register 8: outputs 1, 3 and 8 give bits 0, 2
            // and 7, which is 0x85. Registers 9 to 12 carry the analog outputs, where the test
            // expects 1001 as 1000, 0xFFFF as 0x7FFE, 3 as 2 and 4 as 4.
            bool failed = client.RefreshMomentum(new[] { true, false, true, false, false, false, false, true },
                new ushort[] { 1001, 0xFFFF, 3, 4 }, ref digitalInputs, ref analogInputs);
            ushort[] written = null;
            client.ReadHoldingRegisters(1, 12, ref written);
            client.DisconnectClient();
            server.ShutdownServer();

            // False means the exchange succeeded.
            Assert.False(failed);
            Assert.Empty(errors);
            Assert.Equal(new ushort[] { 32768, 32768, 255, 0, 0, 0, 0, 0x85, 1000, 0x7FFE, 2, 4 }, written);
            // Word 1 holds the inputs' bits (only bit 15 here), words 2 to 7 the analog inputs.
            Assert.Equal(new bool[8], digitalInputs);
            Assert.Equal(new ushort[] { 255, 0, 0, 0, 0, 0x85 }, analogInputs);
        }

        [Fact]
        public void ServerShutsDownAndIsEstablishedAgain()
        {
            var server = Server();
            var client = Client();
            // The first round succeeds. After ShutdownServer, the same client's connect fails with
            // EC_CONNECT_PROBLEM, the only error. EstablishServer then reopens the same server
            // object, so the second round adds none.
            client.ConnectClient();
            client.DisconnectClient();
            server.ShutdownServer();
            client.ConnectClient();
            Assert.Equal((ushort)Modbus.Chyby.EC_CONNECT_PROBLEM, Assert.Single(errors).ErrorCode);

            server.EstablishServer();
            client.ConnectClient();
            client.DisconnectClient();
            server.ShutdownServer();
            Assert.Single(errors);
        }

        [Fact]
        public void ChangeDataSetsInputsAndReturnsWhatClientsWrote()
        {
            var server = Server();
            var client = Client();
            client.ConnectClient();
            client.WriteCoils(1, 2, new[] { false, true });
            client.WriteHoldingRegister(3, 555);
            // ChangeData hands back through its ref arrays the coils and holding registers that
            // clients wrote, so register 3 lands in holding[2]. It sets the discrete inputs and
            // input registers from its other two arrays.
            bool[] coils = null;
            ushort[] holding = null;
            server.ChangeData(ref coils, new[] { true, false, false, true, false, false, false, false }, ref holding,
                new ushort[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120 });
            bool[] inputs = null;
            ushort[] inputRegisters = null;
            client.ReadDiscreteInputs(1, 8, ref inputs);
            // Input registers 11 and 12 read the last two values given, 110 and 120.
            client.ReadInputRegisters(11, 2, ref inputRegisters);
            client.DisconnectClient();
            server.ShutdownServer();

            Assert.Empty(errors);
            Assert.Equal(new[] { false, true, false, false, false, false, false, false }, coils);
            Assert.Equal(555, holding[2]);
            Assert.Equal(new[] { true, false, false, true, false, false, false, false }, inputs);
            Assert.Equal(new ushort[] { 110, 120 }, inputRegisters);
        }

        [Fact]
        public void ClientErrorsReachOnErrorWithCodeAndText()
        {
            var client = Client();
            // With no server yet, connect raises code 7 and the read raises code 9. Once the
            // server starts, the connect succeeds and reading register 13 raises 33.
            client.ConnectClient();
            ushort value = 0;
            client.ReadHoldingRegister(1, ref value);
            var server = Server();
            client.ConnectClient();
            client.ReadHoldingRegister(13, ref value);
            client.DisconnectClient();
            server.ShutdownServer();

            Assert.Equal(new ushort[] { 7, 9, 33 }, errors.ConvertAll(e => e.ErrorCode));
            Assert.Equal(Modbus.GetErrorMessage(7), errors[0].Message);
            Assert.NotEqual(errors[0].Message, errors[2].Message);
        }

        [Fact]
        public void ServerReportsBusyPortAndWrongState()
        {
            // Establishing an already open server raises 16, and a second shutdown raises 25. The
            // new server then holds port 1502, so reopening the first raises 17.
            var server = Server();
            server.EstablishServer();
            server.ShutdownServer();
            server.ShutdownServer();
            var other = Server();
            server.EstablishServer();
            other.ShutdownServer();

            Assert.Equal(new ushort[] { 16, 25, 17 }, errors.ConvertAll(e => e.ErrorCode));
            Assert.Equal(Modbus.GetErrorMessage(17), errors[2].Message);
            Assert.NotEqual(0, Modbus.LastServerError(System.IntPtr.Zero));
        }

        [Fact]
        public void InvalidCreationReportsCode100OnlyWhenAsked()
        {
            // An unusable address raises nothing on connect until EventInvalidCreation is set, and
            // then it raises code 100.
            var client = Client("not an address");
            client.ConnectClient();
            Assert.Empty(errors);

            client.EventInvalidCreation = true;
            client.ConnectClient();
            var error = Assert.Single(errors);
            Assert.Equal(100, error.ErrorCode);
            Assert.NotEqual(0, Modbus.LastClientError(System.IntPtr.Zero));
        }

        [Fact]
        public void RefreshMomentumReportsWrongSizes()
        {
            var server = Server();
            var client = Client();
            var digitalInputs = new bool[8];
            var analogInputs = new ushort[7];
            client.ConnectClient();
            // Only the analog inputs' length differs from
            // RefreshMomentumPacksOutputsAndUnpacksInputs. The call returns true and reports code
            // 0 with a text.
            bool failed = client.RefreshMomentum(new bool[8], new ushort[4], ref digitalInputs, ref analogInputs);
            client.DisconnectClient();
            server.ShutdownServer();

            Assert.True(failed);
            var error = Assert.Single(errors);
            Assert.Equal(0, error.ErrorCode);
            Assert.Contains("Wrong sizes", error.Message);
        }
    }
}
