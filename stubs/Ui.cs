// Stands in for the client's UI: connects to the client service's UI port (JSON-RPC 2.0, one
// message per line), prints every notification as one JSON line, and sends each line typed on
// standard input, `method arg arg ...` with JSON values as arguments, as a request, printing the
// answer. It ends when the service closes the connection or standard input ends.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using StreamJsonRpc;

namespace Stubs;

public static class Ui
{
    public static async Task<int> RunAsync(int port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        NetworkStream stream = client.GetStream();
        using var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        rpc.AddLocalRpcMethod("currentState", new Action<CurrentStateContract>(state => Print(new { method = "currentState", @params = new object[] { state } })));
        rpc.AddLocalRpcMethod("samlLink", new Action<string, Guid?>((url, liveAppInstance) => Print(new { method = "samlLink", @params = new object[] { url, liveAppInstance } })));
        rpc.AddLocalRpcMethod("weblink", new Action<string>(url => Print(new { method = "weblink", @params = new object[] { url } })));
        rpc.AddLocalRpcMethod("storedSettings", new Action<string>(blob => Print(new { method = "storedSettings", @params = new object[] { blob } })));
        rpc.AddLocalRpcMethod("shutdown", new Action(() => Print(new { method = "shutdown", @params = Array.Empty<object>() })));
        rpc.StartListening();

        while (true)
        {
            Task<string> line = Task.Run(Console.In.ReadLineAsync);
            if (await Task.WhenAny(line, rpc.Completion) != line || await line is not { } text)
            {
                // Lets the last notifications print.
                await rpc.DispatchCompletion;
                return 0;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            string[] parts = text.Trim().Split(' ', 2);
            try
            {
                object result = await rpc.InvokeAsync<object>(parts[0], ParseArguments(parts.Length > 1 ? parts[1] : ""));
                Print(new { result });
            }
            catch (ConnectionLostException)
            {
                await rpc.DispatchCompletion;
                return 0;
            }
            catch (RemoteRpcException exception)
            {
                Print(new { error = new { code = (int?)exception.ErrorCode, message = exception.Message } });
            }
            catch (JsonException exception)
            {
                Print(new { error = new { message = $"Arguments are not JSON values: {exception.Message}" } });
            }
        }
    }

    private static object[] ParseArguments(string text)
    {
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text), new JsonReaderOptions { AllowMultipleValues = true });
        var arguments = new List<object>();
        while (reader.Read())
        {
            arguments.Add(JsonElement.ParseValue(ref reader));
        }

        return arguments.ToArray();
    }

    private static void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value));
}
