// Stand-in for the card-terminal simulator server that TcpSimulatorPosAdapter talks to
// (protocol galreria-pos-simulator/1, one JSON line each way). It plays the project's own
// SimulatorPosAdapter, one for the whole run, so an inquiry finds an earlier payment.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galreria.Pos;

namespace PosSimulator
{
    internal static class Program
    {
        private static readonly SimulatorPosAdapter Adapter = new SimulatorPosAdapter();
        // The adapter reads its active scenario when an operation starts, so a connection holds
        // this lock from setting the name until its operation has started.
        private static readonly object ScenarioLock = new object();

        private static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18500;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("POS simulator listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private static async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
            {
                try
                {
                    PosSimulatorEnvelope envelope = PosJson.Deserialize<PosSimulatorEnvelope>(await reader.ReadLineAsync() ?? string.Empty);
                    PosSimulatorResponse response = await AnswerAsync(envelope);
                    await writer.WriteLineAsync(PosJson.Serialize(response, false));
                }
                catch (Exception exception)
                {
                    // DisconnectBeforeResponse and Timeout end here: the connection closes with no reply.
                    Console.WriteLine("closed without reply: " + exception.Message);
                }
            }
        }

        private static async Task<PosSimulatorResponse> AnswerAsync(PosSimulatorEnvelope envelope)
        {
            var response = new PosSimulatorResponse { Protocol = TcpSimulatorPosAdapter.ProtocolName };
            if (envelope == null || envelope.Protocol != TcpSimulatorPosAdapter.ProtocolName)
            {
                response.TerminalStatus = PosTerminalStatus.Error;
                response.ErrorMessage = "Unsupported protocol: " + (envelope == null ? null : envelope.Protocol);
                return response;
            }
            Console.WriteLine(envelope.Operation + " scenario=" + envelope.ScenarioName);
            int timeout = envelope.Payment != null && envelope.Payment.TimeoutMilliseconds > 0 ? envelope.Payment.TimeoutMilliseconds : Timeout.Infinite;
            using (var timeoutSource = new CancellationTokenSource(timeout))
            {
                Task<PosPaymentResult> operation;
                lock (ScenarioLock)
                {
                    Adapter.ActiveScenarioName = envelope.ScenarioName;
                    switch (envelope.Operation)
                    {
                        case "Status": operation = Task.FromResult<PosPaymentResult>(null); break;
                        case "Payment": operation = Adapter.PayAsync(envelope.Payment, timeoutSource.Token); break;
                        case "Reversal": operation = Adapter.ReverseAsync(envelope.Reversal, CancellationToken.None); break;
                        case "Inquiry": operation = Adapter.InquiryAsync(envelope.Inquiry, CancellationToken.None); break;
                        default:
                            response.TerminalStatus = PosTerminalStatus.Error;
                            response.ErrorMessage = "Unknown operation: " + envelope.Operation;
                            return response;
                    }
                }
                response.Result = await operation;
            }
            response.TerminalStatus = await Adapter.GetStatusAsync(CancellationToken.None);
            return response;
        }
    }
}
