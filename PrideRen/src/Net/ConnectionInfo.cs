/*
 * Holds a host and port parsed from text and validated by Check before being returned; socket
 * strings carry host:port, HTTP strings only the host.
 */
using System;

namespace PrideRen.Net
{
	public class ConnectionInfo
	{
		public string Host { get; set; }
		public int Port { get; set; }

		/// <summary>
		/// Set by the parsers before Check runs, since Check demands a positive port only for
		/// sockets.
		/// </summary>
		private bool isSocket;

		public void Check()
		{
			if (!Uri.IsWellFormedUriString(Host, UriKind.RelativeOrAbsolute)) {
				throw new Exception("Host should be a well formed uri string, but it was: " + Host);
			}

			if ((isSocket) && (Port <= 0)) {
				throw new Exception("Port should be an int which specifies port to connect, but it was: " + Port);
			}
		}

		public static ConnectionInfo ParseSocketInfo(string connectionInfoString)
		{
			if (string.IsNullOrEmpty(connectionInfoString)) {
				throw new ArgumentException("connectionInfoString cannot be null");
			}

			// The last colon splits off the port, so server:8080 gives Host server and Port 8080;
			// with no colon, Substring throws ArgumentOutOfRangeException.
			int lastSeparator = connectionInfoString.LastIndexOf(':');

			var connectionInfo = new ConnectionInfo();

			connectionInfo.isSocket = true;

			connectionInfo.Host = connectionInfoString.Substring(0, lastSeparator);

			int port;
			if (int.TryParse(connectionInfoString.Substring(lastSeparator + 1), out port)) {
				connectionInfo.Port = port;
			} else {
				// A non-numeric port becomes -1, which Check then rejects.
				connectionInfo.Port = -1;
			}

			connectionInfo.Check();
			return connectionInfo;
		}


		public static ConnectionInfo ParseHttpInfo(string connectionInfoString)
		{
			if (string.IsNullOrEmpty(connectionInfoString)) {
				throw new ArgumentException("connectionInfoString cannot be null");
			}

			var connectionInfo = new ConnectionInfo();

			connectionInfo.Host = connectionInfoString;
			connectionInfo.isSocket = false;

			connectionInfo.Check();
			return connectionInfo;
		}
	}
}
