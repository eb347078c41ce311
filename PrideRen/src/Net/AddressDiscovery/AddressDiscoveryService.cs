/*
 * Turns a host name or an IP address into a list of IP addresses by handing it to each registered
 * adapter in turn, and each adapter appends to one shared result list. The adapter list is static
 * and starts with one default adapter. That adapter resolves names through DNS and, for IPv4
 * addresses, also adds the IPv4-mapped IPv6 form. An exception from one adapter is logged, and the
 * next adapter still runs.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace PrideRen.Net.AddressDiscovery
{
	public static class AddressDiscoveryService
	{
		public interface IAdapter
		{
			void Discover(string host, ref List<IPAddress> result);
			void Discover(IPAddress ipAddress, ref List<IPAddress> result);
		}

		static readonly List<IAdapter> _adapters;

		public static readonly IAdapter DefaultAdapter;

		static AddressDiscoveryService()
		{
			DefaultAdapter = new DefaultDiscoveryAdapter();
			_adapters = new List<IAdapter>();
			_adapters.Add(DefaultAdapter);
		}

		/// <summary>
		/// Removes every adapter, DefaultAdapter included, so Discover returns an empty list until
		/// Register adds one.
		/// </summary>
		public static void Clear() { _adapters.Clear(); }

		public static void Register(IAdapter adapter)
		{
			if (adapter == null)
			{
				throw new ArgumentException("Can't Register null IAdapter");
			}
			// A duplicate is logged and ignored rather than thrown, unlike a null adapter.
			if (_adapters.Contains(adapter))
			{
				Logs.Add("Can't Register duplicate IAdapter", LoggerLevel.ERROR);
			}
			else
			{
				_adapters.Add(adapter);
			}
		}

		public static void UnRegister(IAdapter adapter)
		{
			if (adapter == null)
			{
				Logs.Add("Can't UnRegister null IAdapter", LoggerLevel.ERROR);
				throw new ArgumentException("Can't UnRegister null IAdapter");
			}
			// silently don't remove if IAdapter doesn't registered to AddressDiscoveryService
			_adapters.Remove(adapter);
		}

		public static List<IPAddress> Discover(string host)
		{
			var result = new List<IPAddress>();
			IPAddress ipAddress;
			// Text that parses as an IP address takes the IP-address path, so no adapter receives
			// it as a host name.
			if (IPAddress.TryParse(host, out ipAddress))
				Discover(ipAddress, ref result);
			else
			{
				// An adapter that throws is skipped; the remaining adapters still run, and results
				// already added are kept.
				for (int i = 0, count = _adapters.Count; i != count; ++i)
				{
					try
					{
						var adapter = _adapters[i];
						adapter.Discover(host, ref result);
					}
					catch (Exception e)
					{
						Logs.Add("Discover Error, will skip an IAdapter");
						Logs.Add(e);
					}
				}
			}
			return result;
		}

		public static List<IPAddress> Discover(IPAddress ipAddress)
		{
			var result = new List<IPAddress>();
			Discover(ipAddress, ref result);
			return result;
		}

		static void Discover(IPAddress ipAddress, ref List<IPAddress> result)
		{
			for (int i = 0, count = _adapters.Count; i != count; ++i)
			{
				try
				{
					var adapter = _adapters[i];
					adapter.Discover(ipAddress, ref result);
				}
				catch (Exception e)
				{
					Logs.Add("Discover Error, will skip an IAdapter");
					Logs.Add(e);
				}
			}
		}
	}

    public class DefaultDiscoveryAdapter : AddressDiscoveryService.IAdapter
    {
        private const int BytesInIpAdress = 16;

        public void Discover(string host, ref List<IPAddress> result)
        {
            // Dns.GetHostAddresses throws on failure, such as an unknown host; the service catches
            // and logs that.
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            if (null != addresses && addresses.Length > 0)
            {
                for (int i = 0, imax=addresses.Length; i < imax; ++i)
                {
                    result.Add(addresses[i]);
                }
            }
        }

        public void Discover(IPAddress ipAddress, ref List<IPAddress> result)
        {
            result.Add(ipAddress);
            // IPv6 addresses are added as they are; IPAddress.Address also throws for them, so the
            // mapping below runs only for other families.
            if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return;

            var ipv4 = ipAddress.Address;
            var ipv6Bytes = new byte[BytesInIpAdress];
            ipv6Bytes[10] = 255;
            ipv6Bytes[11] = 255;
            ipv6Bytes[12] = (byte)(ipv4 & 0x000000ff);
            ipv6Bytes[13] = (byte)((ipv4 & 0x0000ff00) >> 8);
            ipv6Bytes[14] = (byte)((ipv4 & 0x00ff0000) >> 16);
            ipv6Bytes[15] = (byte)((ipv4 & 0xff000000) >> 24);
            IPAddress extraAddr = new IPAddress(ipv6Bytes);
            result.Add(extraAddr);
        }
    }
}
