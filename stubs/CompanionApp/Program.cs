// Stand-in for the companion app (the outside program that connects to the plug-in's bridge, drives
// the companion with commands and reads game state and events; it is not available here).
// While it runs it keeps its discovery file NAME.json {host, port, configuredPort, companionName,
// paused, connected, pid} in PeakCompanion/worlds under the local application-data folder, connects
// to ws://127.0.0.1:PORT/ (again whenever the connection drops), sends each JSON line it reads from
// standard input as one text frame, and prints each frame it receives on its own line.
// Usage: CompanionApp [PORT=18765] [NAME=companion] [TOKEN]
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    private static string _descriptorPath;
    private static volatile bool _quitting;
    private static readonly object DescriptorLock = new object();

    private static async Task<int> Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 18765;
        string name = args.Length > 1 ? args[1] : "companion";
        string token = args.Length > 2 ? args[2] : null;
        var url = new Uri($"ws://127.0.0.1:{port}/" + (string.IsNullOrEmpty(token) ? "" : "?token=" + Uri.EscapeDataString(token)));

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PeakCompanion", "worlds");
        Directory.CreateDirectory(dir);
        _descriptorPath = Path.Combine(dir, name + ".json");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => DeleteDescriptor();
        Console.CancelKeyPress += (_, _) => DeleteDescriptor();
        WriteDescriptor(port, name, connected: false);

        using var stop = new CancellationTokenSource();
        ClientWebSocket socket = null;
        var connectedOnce = new TaskCompletionSource();

        Task connection = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested && !_quitting)
            {
                var ws = new ClientWebSocket();
                try
                {
                    await ws.ConnectAsync(url, stop.Token);
                }
                catch (Exception) when (!stop.IsCancellationRequested)
                {
                    ws.Dispose();
                    await Task.Delay(1000, stop.Token).ContinueWith(_ => { });
                    continue;
                }
                catch (Exception)
                {
                    ws.Dispose();
                    break;
                }

                socket = ws;
                WriteDescriptor(port, name, connected: true);
                Console.Error.WriteLine($"[app] connected to {url}");
                connectedOnce.TrySetResult();
                await ReceiveAsync(ws, stop.Token);
                socket = null;
                ws.Dispose();
                WriteDescriptor(port, name, connected: false);
                Console.Error.WriteLine("[app] disconnected");
            }
        });

        // Lines typed before the first connection wait for it.
        string line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            await connectedOnce.Task;
            ClientWebSocket ws = socket;
            if (ws == null || ws.State != WebSocketState.Open)
            {
                Console.Error.WriteLine("[app] not connected; line dropped");
                continue;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(line.Trim());
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }

        // End of input: give the last replies a moment, then close.
        await Task.Delay(1500);
        _quitting = true;
        ClientWebSocket last = socket;
        if (last != null && last.State == WebSocketState.Open)
        {
            try { await last.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch (Exception) { }
        }
        await Task.WhenAny(connection, Task.Delay(2000));
        stop.Cancel();
        await connection.ContinueWith(_ => { });
        DeleteDescriptor();
        return 0;
    }

    private static async Task ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                Console.Out.WriteLine(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                Console.Out.Flush();
                message.SetLength(0);
            }
        }
        catch (Exception)
        {
        }
    }

    private static void WriteDescriptor(int port, string name, bool connected)
    {
        string json = JsonSerializer.Serialize(new
        {
            host = "127.0.0.1",
            port,
            configuredPort = port,
            companionName = name,
            paused = false,
            connected,
            pid = Environment.ProcessId,
        });
        lock (DescriptorLock)
        {
            File.WriteAllText(_descriptorPath, json);
        }
    }

    private static void DeleteDescriptor()
    {
        lock (DescriptorLock)
        {
            try { File.Delete(_descriptorPath); } catch (Exception) { }
        }
    }
}
