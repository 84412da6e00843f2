using System;
using System.Net;

namespace NetworkUtils
{
    public static class NetUtils
    {
        public static IPAddress GetIpAddressFromString(string strAddressInput)
        {
            string ipAddressInput;

            // Any part of "localhost", such as "host" or "local", maps to loopback. A null input
            // throws here.
            if ("localhost".Contains(strAddressInput))
            {
                ipAddressInput = "127.0.0.1";
            }
            else
            {
                ipAddressInput = strAddressInput;
            }

            IPAddress address;

            if (!System.Net.IPAddress.TryParse(ipAddressInput, out address))
            {
                // Couldn't parse the passed address string as an IP address
                // it's possible that what was passed in was the host name or dns name...
                // so we try resolving it as such...
                IPHostEntry hostEntry = null;

                try
                {
                    // A failed lookup makes the method return null. A successful one yields the
                    // first listed address.
                    hostEntry = Dns.GetHostEntry(ipAddressInput);
                }
                catch
                {
                    return null;
                }

                if (hostEntry != null && hostEntry.AddressList != null)
                {
                    address = hostEntry.AddressList[0];
                }
            }

            return address;
        }
    }
}
