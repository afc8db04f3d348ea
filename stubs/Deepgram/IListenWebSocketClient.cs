// Stands in for the Deepgram .NET SDK: the live transcription client, with the members that CalteZo calls.
using Deepgram.Models.Listen.v2.WebSocket;

namespace Deepgram.Clients.Interfaces.v2;

public interface IListenWebSocketClient
{
    void Subscribe(EventHandler<OpenResponse> handler);
    void Subscribe(EventHandler<ResultResponse> handler);
    Task Connect(LiveSchema schema);
    // length -1 sends the whole array
    void Send(byte[] data, int length);
    Task Stop();
}
