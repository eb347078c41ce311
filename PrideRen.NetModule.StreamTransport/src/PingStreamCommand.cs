/*
 * Keep-alive command whose cmd is "tPing"; a new one is passed to each TCP and UDP connect.
 */
using PrideRen.StreamSerialization;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamTransport
{

    [StreamSerializable(false)]
    public class PingStreamCommand : StreamCommand
    {
        public string cmd;

        public PingStreamCommand()
        {
            cmd = "tPing";
        }

        /// <summary>
        /// False keeps send dumps of pings limited to debug mode.
        /// </summary>
        public override bool needVerbose {
            get {
                return false;
            }
        }
    }
}
