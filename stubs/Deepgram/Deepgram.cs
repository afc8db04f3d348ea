// Stands in for the Deepgram .NET SDK: a live transcription client over Deepgram's public websocket API.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Deepgram.Clients.Interfaces.v2;
using Deepgram.Models.Listen.v2.WebSocket;

namespace Deepgram;

/// <summary>
/// Both methods are empty here, whereas the SDK's Initialize sets up its logging and Terminate
/// tears it down.
/// </summary>
public static class Library
{
    // the client keeps no global state
    public static void Initialize() { }
    public static void Terminate() { }
}

public static class ClientFactory
{
    /// <summary>
    /// This takes no arguments, while the SDK's factory also accepts an API key and client options;
    /// the stub reads the key only from DEEPGRAM_API_KEY.
    /// </summary>
    public static IListenWebSocketClient CreateListenWebSocketV2Client() => new ListenWebSocketClient();
}

internal class ListenWebSocketClient : IListenWebSocketClient
{
    private const string ListenUrl = "wss://api.deepgram.com/v1/listen";
    private static readonly byte[] CloseStreamMessage = Encoding.UTF8.GetBytes("{\"type\":\"CloseStream\"}");

    private readonly ClientWebSocket _socket = new();
    // ClientWebSocket allows one send at a time: the audio threads and Stop take turns
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private EventHandler<OpenResponse>? _opened;
    private EventHandler<ResultResponse>? _results;
    private Task _receiving = Task.CompletedTask;

    public void Subscribe(EventHandler<OpenResponse> handler) => _opened += handler;

    public void Subscribe(EventHandler<ResultResponse> handler) => _results += handler;

    public async Task Connect(LiveSchema schema)
    {
        var parameters = new (string Name, object? Value)[]
        {
            ("model", schema.Model), ("language", schema.Language), ("smart_format", schema.SmartFormat),
            ("filler_words", schema.FillerWords), ("punctuate", schema.Punctuate), ("interim_results", schema.InterimResults),
            ("diarize", schema.Diarize), ("multichannel", schema.MultiChannel), ("channels", schema.Channels),
            ("encoding", schema.Encoding), ("sample_rate", schema.SampleRate)
        };
        var query = string.Join("&", parameters
            .Where(p => p.Value != null)
            .Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value is bool b ? (b ? "true" : "false") : p.Value!.ToString()!)));
        var address = Environment.GetEnvironmentVariable("DEEPGRAM_LISTEN_URL") ?? ListenUrl;

        _socket.Options.SetRequestHeader("Authorization", "Token " + Environment.GetEnvironmentVariable("DEEPGRAM_API_KEY"));
        await _socket.ConnectAsync(new Uri(address + "?" + query), CancellationToken.None);
        _opened?.Invoke(this, new OpenResponse { Type = "Open" });
        _receiving = Task.Run(ReceiveAsync);
    }

    public void Send(byte[] data, int length)
    {
        _sendLock.Wait();
        try
        {
            if (_socket.State == WebSocketState.Open)
                _socket.SendAsync(new ArraySegment<byte>(data, 0, length < 0 ? data.Length : length),
                    WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task Stop()
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.SendAsync(CloseStreamMessage, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }

        // the server sends its last results, then closes
        await _receiving;
        if (_socket.State == WebSocketState.CloseReceived)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        _socket.Dispose();
    }

    /// <summary>
    /// Only Results reach subscribers here; the SDK also raises Metadata, SpeechStarted,
    /// UtteranceEnd, Close and Error events, and a lost connection ends this loop with no event at
    /// all.
    /// </summary>
    private async Task ReceiveAsync()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close)
                    return;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage)
                    continue;
                if (part.MessageType == WebSocketMessageType.Text)
                {
                    // other types (Metadata, SpeechStarted, UtteranceEnd) are passed over
                    using var doc = JsonDocument.Parse(message.ToArray());
                    if (doc.RootElement.TryGetProperty("type", out var type) && type.GetString() == "Results")
                        _results?.Invoke(this, doc.RootElement.Deserialize<ResultResponse>()!);
                }
                message.SetLength(0);
            }
        }
        catch (WebSocketException)
        {
            // the connection is gone: nothing more will arrive
        }
    }
}
