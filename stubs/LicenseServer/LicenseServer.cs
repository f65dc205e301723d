// A stand-in for the licence server, which can't be had here. It always refuses: no code is known to it.
// It listens on 127.0.0.1 at TestServer's port and answers one request a connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

public static class LicenseServer {
    public static void Main() {
        TcpListener listener = Listen();
        Console.WriteLine("licence server stand-in listening on " + listener.LocalEndpoint);
        Serve(listener);
    }

    public static TcpListener Listen() {
        TcpListener listener = new TcpListener(IPAddress.Loopback, new Client.TestServer().Port);
        listener.Start();
        return listener;
    }

    public static void Serve(TcpListener listener) {
        while (true) {
            using (TcpClient connection = listener.AcceptTcpClient()) {
                try {
                    Answer(connection.GetStream());
                } catch (IOException e) {
                    Console.WriteLine("connection lost: " + e.Message);
                }
            }
        }
    }

    private static void Answer(Stream stream) {
        string text = new BinaryReader(stream).ReadString();
        Console.WriteLine(text);
        Activate.OperationRequest request = Activate.OperationRequestFactory.Create(text);
        string answer;
        if (request is Activate.CheckRequest) {
            answer = Activate.CheckResponse.InvalidCodeResponse(request.code.ToString()).ToString();
        } else {
            answer = new Activate.ErrorResponse(new License.CodeUnknownError()).ToString();
        }
        new BinaryWriter(stream).Write(answer);
    }
}
