/*
 * Reports the machine name and whether a TCP port is free. It checks the port against listening
 * sockets and against the local ends of active connections, on a background task.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services
{
	public class NetworkService
	{
		public Task<string> GetHostnameAsync()
		{
			return Task.FromResult(Environment.MachineName);
		}

		public Task<bool> IsTcpPortAvailableAsync(int port)
		{
			// The range check runs before the task starts, so a bad port throws at the call itself
			// instead of inside the returned task.
			if (port < 1 || port > 65535)
				throw new ArgumentOutOfRangeException(nameof(port));

			return Task.Factory.StartNew(() =>
			{
				IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

				foreach (System.Net.IPEndPoint endPoint in properties.GetActiveTcpListeners())
					if (endPoint.Port == port)
						return false;

				// A port held only by an open connection, with no listener, still counts as taken.
				foreach (TcpConnectionInformation connection in properties.GetActiveTcpConnections())
					if (connection.LocalEndPoint.Port == port)
						return false;
				
				return true;
			});
		}
	}
}
