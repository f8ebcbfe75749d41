// The stand-in program: starts the stand-ins its options name, each on 127.0.0.1, and runs until
// it is stopped (Ctrl+C).
//   --controller PORT FILE   the controller (Controller.cs), described by FILE (stubs/controller.json)
//   --management PORT        the management server (ManagementServer.cs)
//   --pt PORT FILE           the PT message server (PTServer.cs), its messages in FILE (stubs/pt-messages.xml)
using System;
using System.Threading;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--controller")
                    {
                        Controller controller = Controller.Start(int.Parse(args[++i]), args[++i]);
                        Console.WriteLine("Controller stand-in on 127.0.0.1:{0}", controller.Port);
                    }
                    else if (args[i] == "--management")
                    {
                        ManagementServer server = new ManagementServer(int.Parse(args[++i]));
                        Console.WriteLine("Management server stand-in on {0}", server.Url);
                    }
                    else if (args[i] == "--pt")
                    {
                        PTServer server = new PTServer(int.Parse(args[++i]), args[++i]);
                        Console.WriteLine("PT message server stand-in on {0}", server.Url);
                    }
                    else
                    {
                        throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}\nUsage: StandIn [--controller PORT FILE] [--management PORT] [--pt PORT FILE]", e.Message);
                return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
