using System;
using PrideRen;
using PrideRen.EventModel;
using PrideRen.Net;
using PrideRen.NetModule.StreamLuasrv;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Transport = PrideRen.NetModule.StreamTransport;

namespace ConsoleHost
{
    /// <summary>
    /// Connects StreamLuasrv and StreamTransport to the server addresses on the command line, with
    /// handlers that take the echoed enter as the handshake, turn ping on and log what arrives.
    /// </summary>
    static class NetSessions
    {
        const int NumberOfReconnections = 3;

        /// <summary>
        /// args[index] is the Luasrv address, args[index + 1] and args[index + 2] the Transport
        /// TCP and UDP addresses (host:port); the modules without an address are not started.
        /// </summary>
        public static void Connect(string[] args, int index)
        {
            if (args.Length > index)
            {
                var handler = new LuasrvHandler();
                var luasrv = new StreamLuasrv(handler, NumberOfReconnections);
                GlobalEvents.GetEvent<StreamLuasrvDisconnected>().Subscribe(() => handler.isHandshaked = false, true);
                ElmenexModule.Register(luasrv);
                luasrv.Connect("console", "cid", "key", "en", "console", ConnectionInfo.ParseSocketInfo(args[index]));
            }
            if (args.Length > index + 2)
            {
                var main = new TransportHandler("tcp", true);
                var udp = new TransportHandler("udp", false);
                var transport = new Transport.StreamTransport(main, udp, NumberOfReconnections);
                GlobalEvents.GetEvent<Transport.StreamTransportDisconnected>().Subscribe(() => main.isHandshaked = false, true);
                GlobalEvents.GetEvent<Transport.StreamTransportUDPDisconnected>().Subscribe(() => udp.isHandshaked = false, true);
                ElmenexModule.Register(transport);
                transport.Connect("console", "cid", "ccid", "key", "en", "console", args[index + 1], args[index + 2]);
            }
        }

        class LuasrvHandler : StreamLuasrv.IHandler
        {
            public volatile bool isHandshaked;

            public bool IsHandshaked { get { return isHandshaked; } }

            public void OnDeserialize(TreeNode treeNode)
            {
                Logs.Add("StreamLuasrv received: " + treeNode, LoggerLevel.INFO);
                if (!isHandshaked && treeNode.ExtractString("cmd") == "enter")
                {
                    isHandshaked = true;
                    StreamLuasrv.Get.PingEnabled = true;
                }
            }
        }

        class TransportHandler : Transport.StreamTransport.IHandler
        {
            readonly string name;
            readonly bool isMain;
            public volatile bool isHandshaked;

            public TransportHandler(string name, bool isMain)
            {
                this.name = name;
                this.isMain = isMain;
            }

            public bool IsHandshaked { get { return isHandshaked; } }

            public void Deserialize(Amf3Parser parser, byte[] buffer, int startKey, int count)
            {
                if (parser == null)
                {
                    Logs.Add("StreamTransport " + name + " received a string of " + count + " bytes", LoggerLevel.INFO);
                    return;
                }
                TreeNode treeNode = Serialization.Deserialize<TreeNode>(parser);
                Logs.Add("StreamTransport " + name + " received: " + treeNode, LoggerLevel.INFO);
                if (!isHandshaked && treeNode.ExtractString("cmd") == "enter")
                {
                    isHandshaked = true;
                    // The datagram session follows the TCP handshake; its connect turns its ping off,
                    // so ping is turned on after it.
                    if (isMain)
                        Transport.StreamTransport.Get.DatagramConnect();
                    Transport.StreamTransport.Get.PingEnabled = true;
                }
            }
        }
    }
}
