/*
 * Sends the same request for the code and this PC to the test server four times, as check,
 * activate, lock and return, and prints each result or error type.
 */
using System;
using Client;
using License;
using UserPC;

// Check, activate, lock and return a licence code at the test server (start the stand-in first).
// Usage: OnlineClient CODE
public static class Program {
    public static int Main(string[] args) {
        if (args.Length != 1) {
            Console.WriteLine("usage: OnlineClient CODE");
            return 2;
        }
        // The static server setting must be in place before the first Run.
        Client.Client.Configuration = new TestServer();
        CheckRequest request = new CheckRequest(args[0], new PCID().ToString());
        try {
            CheckResponse check = new ClientCheck().Run(request);
            // A refusal comes back in es rather than being thrown; only errors that escape Run
            // reach the catch and give exit code 1.
            Console.WriteLine("check: " + (check.es != null ? Error(check.es) : check._state.ToString()));
            ActivationResponse activation = new ClientActivate().Run(request);
            Console.WriteLine("activate: " + (activation.es != null ? Error(activation.es) : "activated " + activation.FirstActivation));
            LockResponse locked = new ClientLock().Run(request);
            Console.WriteLine("lock: " + (locked.es != null ? Error(locked.es) : "locked"));
            ReturnResponse returned = new ClientReturn().Run(request);
            Console.WriteLine("return: " + (returned.es != null ? Error(returned.es) : "returned"));
            return 0;
        } catch (Exception e) {
            Console.WriteLine(Error(e));
            return 1;
        }
    }

    private static string Error(Exception e) {
        return "error " + e.GetType().FullName;
    }
}
