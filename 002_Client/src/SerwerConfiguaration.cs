/*
 * Holds the address and port every client connects to, with a default and a loopback variant that
 * can be chosen through Client.Configuration.
 */
namespace Client
{
    public class SerwerConfiguaration
    {

        public string Ip { get; set; }
        public int Port { get; set; }

        public SerwerConfiguaration()
        {
            
        }
    }

    public class SzansaServer : SerwerConfiguaration
    {
        public SzansaServer()
            : base()
        {
            // These are the values used when no configuration has been set before the first client
            // is built.
            Ip = "203.0.113.10";
            Port = 11024;
        } 
    }

    public class TestServer : SerwerConfiguaration
    {
        public TestServer()
            : base()
        {
            Ip = "127.0.0.1";
            Port = 11024;
        }
    }

}
