using PrideRen.StreamSerialization;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamLuasrv
{
    /// <summary>
    /// Команда enter
    /// </summary>
    [StreamSerializable]
    public class EnterStreamCommand : StreamCommand
    {
        /// <summary>
        /// Передаваемый параметр cmd
        /// </summary>
        public string cmd;

        /// <summary>
        /// Передаваемый параметр platform
        /// </summary>
        public string platform;

        /// <summary>
        /// Передаваемый параметр env
        /// </summary>
        public string env;

        /// <summary>
        /// Передаваемый параметр cid
        /// </summary>
        public string cid;

        /// <summary>
        /// Передаваемый параметр key
        /// </summary>
        public string key;

        /// <summary>
        /// Передаваемый параметр lang
        /// </summary>
        public string lang;

        /// <summary>
        /// The parameterless constructor leaves cmd null.
        /// </summary>
        public EnterStreamCommand() { }

        /// <summary>
        /// Ctor
        /// </summary>
        public EnterStreamCommand(string env, string cid, string key, string lang, string platform)
        {
            this.env = env;
            this.cid = cid;
            this.key = key;
            this.lang = lang;
            this.platform = platform;
            
            // The server receives the command name as the cmd field. It is set only by this
            // constructor.
            cmd = "enter";
        }
    }
}
