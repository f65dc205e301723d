using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace UserPC
{
    // This computer's identifier: the MD5 of its machine name and its network cards' addresses.
    public class PCID
    {
        public override string ToString()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().ToString())
                .OrderBy(a => a, StringComparer.Ordinal);
            return Library.UI_MD5.GetMD5(Environment.MachineName + ";" + string.Join(";", addresses));
        }
    }

    public class HostName
    {
        public override string ToString()
        {
            return Dns.GetHostName();
        }
    }
}
