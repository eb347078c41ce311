using PrideRen.StreamSerialization;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamLuasrv
{
    /// <summary>
    /// Команда ping
    /// </summary>
    [StreamSerializable]
    public class PingStreamCommand : StreamCommand
    {
        /// <summary>
        /// Передаваемый параметр cmd
        /// </summary>
        public string cmd;

        /// <summary>
        /// Ctor
        /// </summary>
        public PingStreamCommand() 
        {
            // cmd is set here, so every ping carries it.
            cmd = "ping";
        }

        /// <summary>
        /// Pings are excluded from verbose send logging, so only IsDebug dumps them.
        /// </summary>
        public override bool needVerbose {
            get { return false; }
        }
    }
}
