// Stand-in laser host: runs SimulatedLaser on one serial port so a program can be tried
// against it (e.g. one end of a socat pair, or of a virtual COM-port pair on Windows).
// Usage: LaserSimulator <port> <prompt> [KEY=value ...]
using System;
using System.Collections.Generic;

namespace LaserSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LaserSimulator <port> <prompt> [KEY=value ...]");
                return 2;
            }
            Dictionary<string, string> table = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                if (equals > 0)
                    table[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }
            using (SimulatedLaser laser = new SimulatedLaser(args[0], args[1], table))
            {
                laser.Start();
                Console.WriteLine("Laser " + args[1] + " on " + args[0] + "; Enter stops it.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
