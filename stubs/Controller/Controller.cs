// Stand-in for the serial controller that MIPSProxy drives, a device that is not rebuilt here.
// It reads command lines on standard input and writes reply lines on standard output; stubs/controller
// puts it on the pseudo-terminal /dev/ttyUSB0 with socat. Every line it receives is written to
// standard error. Replies, each ending in "\r\n":
//   GVER                       a version line
//   S<NAME>,<args...>,<value>  stores the value under the name and its other arguments; ACK
//   G<NAME>,<args...>          the stored value, or NAK when none is stored
//   TDCBPRO,... TDCBSTP ADCBPRO,<n> NOP   ACK
//   GERR                       the last command answered with NAK
//   anything else              NAK
using System;
using System.Collections.Generic;

namespace Controller
{
    public static class Program
    {
        private const string Ack = "\x06";
        private const string Nak = "\x15";

        public static void Main()
        {
            var values = new Dictionary<string, string>();
            string lastError = "";
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                Console.Error.WriteLine(line);
                string[] parts = line.Split(',');
                string reply = Nak;
                if (line == "GVER")
                {
                    reply = "Version 1.25, stand-in controller";
                }
                else if (line == "GERR")
                {
                    reply = lastError;
                }
                else if (line == "NOP" || line == "TDCBSTP" || parts[0] == "TDCBPRO" || parts[0] == "ADCBPRO")
                {
                    reply = Ack;
                }
                else if (line.StartsWith("S") && parts.Length > 1)
                {
                    values[line.Substring(1, line.LastIndexOf(',') - 1)] = parts[parts.Length - 1];
                    reply = Ack;
                }
                else if (line.StartsWith("G") && values.ContainsKey(line.Substring(1)))
                {
                    reply = values[line.Substring(1)];
                }
                if (reply == Nak)
                {
                    lastError = line;
                }
                Console.Write(reply + "\r\n");
                Console.Out.Flush();
            }
        }
    }
}
