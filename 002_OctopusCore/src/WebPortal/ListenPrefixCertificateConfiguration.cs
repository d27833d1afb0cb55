using System;
using System.Text;
using static System.StringSplitOptions;

namespace Octopus.Core.WebPortal
{
    public class ListenPrefixCertificateConfiguration
    {
        const char partsSeparator = ';';
        const char portSeparator = ':';
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string Thumbprint { get; set; }

        public override string ToString()
        {
            var result = new StringBuilder(IpAddress);
            if (!string.IsNullOrWhiteSpace(Port))
            {
                result.Append($"{portSeparator}{Port}");
            }

            if (!string.IsNullOrWhiteSpace(Thumbprint))
            {
                result.Append($"{partsSeparator}{Thumbprint}");
            }

            return result.ToString();
        }

        public static ListenPrefixCertificateConfiguration FromString(string value)
        {
            // Null, empty or whitespace input gives null instead of an object.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var result = new ListenPrefixCertificateConfiguration();
            // Only the first two semicolon-separated parts are read; anything after a second
            // semicolon is ignored.
            var parts = value.Split(partsSeparator);
            var addressAndPort = parts[0];
            var thumbprint = parts.Length > 1 ? parts[1] : null;
            result.Thumbprint = thumbprint;

            if (addressAndPort.Contains(portSeparator.ToString()))
            {
                // The address is the text before the first colon and the port the text between the
                // first and second colon; an empty port such as in "host:" becomes null.
                var portAndAddress = addressAndPort.Split(portSeparator);
                var ipAddress = portAndAddress[0];
                var port = string.IsNullOrWhiteSpace(portAndAddress[1]) ? null : portAndAddress[1];
                result.IpAddress = ipAddress;
                result.Port = port;
            }
            else
            {
                result.IpAddress = addressAndPort;
            }


            return result;
        }
    }
}
