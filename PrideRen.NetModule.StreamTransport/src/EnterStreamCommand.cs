/*
 * Command carrying session identity and client settings; on each Connect, StreamTransport builds
 * one for TCP and a separate one for UDP.
 */
using PrideRen.StreamSerialization;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamTransport
{

    [StreamSerializable(false)]
    public class EnterStreamCommand : StreamCommand
    {
        public string cmd;
        public string platform;
        public string env;
        public string cid;
        public string ccid;
        public string key;
        public string lang;

        /// <summary>
        /// Leaves every field null, cmd included.
        /// </summary>
        public EnterStreamCommand()
        {

        }

        public EnterStreamCommand(string env, string cid, string ccid, string key, string lang, string platform)
        {
            this.env = env;
            this.cid = cid;
            this.ccid = ccid;
            this.key = key;
            this.lang = lang;
            this.platform = platform;

            // Only this constructor sets cmd, always to "enter".
            this.cmd = "enter";
        }
    }
}
