using System;
using PrideRen;
using PrideRen.Events;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Codegen;
using PrideRen.Threading;

namespace ConsoleHost
{
    /// <summary>
    /// The console program that EventSystemForConsole is written for: registers the modules, runs
    /// until standard input ends, then disposes the modules and the dispatcher so the process exits.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (!ElmenexModule.Register(new EventSystemForConsole()))
            {
                Console.Error.WriteLine("EventSystemForConsole failed to start");
                return 1;
            }
            // Serialization with the generated provider, then the net modules on the server
            // addresses that follow the log file on the command line.
            StreamSerializationModule serialization = new StreamSerializationModule();
            serialization.SetSerializationProviderAssembly(typeof(SerializationProvider).Assembly);
            if (!ElmenexModule.Register(serialization))
            {
                ElmenexModule.DisposeAll();
                Console.Error.WriteLine("StreamSerializationModule found no SerializationProvider");
                return 1;
            }
            NetSessions.Connect(args, 1);
            Console.WriteLine("ConsoleHost started; each input line is logged, end of input stops it.");

            string line;
            while ((line = Console.ReadLine()) != null)
                Logs.Add(line, LoggerLevel.INFO);

            ElmenexModule.DisposeAll();
            BaseThreadDispatcher.Current.Dispose();
            Console.WriteLine("ConsoleHost stopped.");
            return 0;
        }
    }
}
