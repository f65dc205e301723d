/*
 * Plays both ends of an offline activation: it saves a request file, reads it as the vendor would
 * and saves a response tied to it. It then reads that response back and checks it against the
 * given code and PCID.
 */
using System;
using System.IO;
using License;

// Offline activation: the user's request file, the vendor's answer, and the checks of that answer.
// Usage: OfflineActivation CODE PCID
public static class Program {
    public static int Main(string[] args) {
        if (args.Length != 2) {
            Console.WriteLine("usage: OfflineActivation CODE PCID");
            return 2;
        }
        string requestPath = Path.Combine(Path.GetTempPath(), "activation-request.xml");
        string responsePath = Path.Combine(Path.GetTempPath(), "activation-response.xml");
        try {
            new ActivationRequest(args[0], args[1]) { host = Environment.MachineName }.SaveAsXML(requestPath);
            Console.WriteLine("request saved: " + requestPath);

            OperationRequest request = OperationRequestToXML.Read(requestPath);
            Console.WriteLine("request read: " + request);

            // FirstActivation is now, so a time-boxed code is inside its period at the checks
            // below.
            new ActivationResponse() { FirstActivation = DateTime.Now }.SaveAsXML(request, responsePath);
            Console.WriteLine("response saved: " + responsePath);

            // A file holding another response type fails this cast and lands in the catch with
            // exit code 1.
            ActivationResponse response = (ActivationResponse)OperationResponseToXML.Read(responsePath);
            Console.WriteLine("response read: " + response);

            response.ValidateTheCode(args[0]);
            Console.WriteLine("code: valid");
            response.ValidatePCID(args[1]);
            Console.WriteLine("PC: valid");
            return 0;
        } catch (Exception e) {
            Console.WriteLine("error: " + e.GetType().FullName);
            return 1;
        }
    }
}
