// Stand-in for the ONE API, which can't be had here: an HTTP listener on loopback that checks the
// x-api-key header and keeps each JSON object posted to it as one line of a file.
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;

public sealed class ApiServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _apiKey;
    private readonly string _receivedFile;

    public ApiServer(int port, string apiKey, string receivedFile)
    {
        _apiKey = apiKey;
        _receivedFile = receivedFile;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    private void Listen()
    {
        try
        {
            while (true)
            {
                var context = _listener.GetContext();
                context.Response.StatusCode = Receive(context.Request);
                context.Response.Close();
            }
        }
        catch (Exception) when (!_listener.IsListening)
        {
            // Disposed: the listener was closed under GetContext.
        }
    }

    private int Receive(HttpListenerRequest request)
    {
        if (request.Headers["x-api-key"] != _apiKey)
        {
            return 401;
        }
        try
        {
            using var body = JsonDocument.Parse(new StreamReader(request.InputStream).ReadToEnd());
            if (body.RootElement.ValueKind != JsonValueKind.Object)
            {
                return 400;
            }
            var line = JsonSerializer.Serialize(body.RootElement);
            File.AppendAllText(_receivedFile, line + "\n");
            Console.WriteLine(line);
            return 200;
        }
        catch (JsonException)
        {
            return 400;
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
