/*
 * Wraps one ClientWebSocket. ConnectAsync opens it and starts a background loop that joins frames
 * into whole text messages and raises MessageReceived for each one on that loop's thread. Sends go
 * through a one-slot semaphore, so only one runs at a time, and they are skipped when the socket
 * is not open. The socket is created once, and a ClientWebSocket can connect only once.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelroZa.ServerClasses
{
  // One WebSocket connection to the session server: text messages out, and an event for each text message in
  public class WebSocketClient
  {
    private readonly ClientWebSocket socket = new ClientWebSocket();
    // A WebSocket takes one send at a time
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    public event Action<string> MessageReceived;

    public async Task ConnectAsync(Uri uri)
    {
      await socket.ConnectAsync(uri, CancellationToken.None);
      // Nothing awaits this task; the loop ends when a close frame arrives or a WebSocketException
      // is thrown.
      _ = Task.Run(ReceiveLoop);
    }

    public async Task SendMessageAsync(string message)
    {
      await sendLock.WaitAsync();
      try
      {
        // A message sent while the socket is not open is dropped without an error.
        if (socket.State == WebSocketState.Open)
          await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
      }
      finally
      {
        sendLock.Release();
      }
    }

    public async Task CloseAsync()
    {
      if (socket.State == WebSocketState.Open)
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    private async Task ReceiveLoop()
    {
      var buffer = new byte[8192];
      try
      {
        while (socket.State == WebSocketState.Open)
        {
          using (var message = new MemoryStream())
          {
            WebSocketReceiveResult result;
            do
            {
              result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
              if (result.MessageType == WebSocketMessageType.Close) return;
              // For example, a 20000-byte message may come as reads of 8192, 8192 and 3616 bytes,
              // which are joined before decoding.
              message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            MessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
          }
        }
      }
      catch (WebSocketException)
      {
        // The connection dropped; there is nothing more to receive
      }
    }
  }
}
