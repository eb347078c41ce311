using System;
using PrideRen;
using PrideRen.Events;
using PrideRen.LoggingModule.BelbeFen;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Codegen;
using PrideRen.Threading;

namespace ConsoleHost
{
    /// <summary>
    /// The console program that EventSystemForConsole is written for: registers the modules, runs
    /// until standard input ends, then disposes the modules and the dispatcher so the process exits.
    /// Its first argument names the log file.
    /// </summary>
    public static class Program
    {
        /// <summary>Earlier logs kept beside the current one: log.1 (the last run) to log.3.</summary>
        const int LogRotationDepth = 3;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ConsoleHost <log file>");
                return 1;
            }
            // The logger comes first, so everything the other modules log reaches the file.
            ElmenexLogger logger = new ElmenexLogger(args[0], LogRotationDepth);
            if (!ElmenexModule.Register(logger))
            {
                logger.Dispose();
                Console.Error.WriteLine("ElmenexLogger failed to start");
                return 1;
            }
            if (!ElmenexModule.Register(new EventSystemForConsole()))
            {
                ElmenexModule.DisposeAll();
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
