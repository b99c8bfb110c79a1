/*
 * Hosts the service object on the local named pipe that IPCClientController connects to. Start
 * opens the host and Stop closes it, and both catch and log their failures instead of throwing.
 */
using System;
using System.ServiceModel;
using BellaVia.Common;

namespace BellaVia.IPC
{
	public class IPCServerController
	{
		public const string PIPE_ADDRESS = "net.pipe://localhost/Ralnoto/service";
		ServiceHost serviceHost;

		public void Start(object isc)
		{
			try
			{
				Logger.Log(LogLevel.TRACE, this, "Start", "Starting IPC Server.");
				// The object overload of ServiceHost serves this one instance to every client.
				serviceHost = new ServiceHost(isc);
				var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
				serviceHost.AddServiceEndpoint(typeof(IIPCServiceContract), binding, IPCServerController.PIPE_ADDRESS);
				serviceHost.Open();
				Logger.Log(LogLevel.INFO, this, "Start", "Started IPC Server.");
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.FATAL, this, "Start", "Unable to start IPC Server. Error: " + e.ToString());
			}
		}

		public void Stop()
		{
			try
			{
				Logger.Log(LogLevel.TRACE, this, "Stop", "Stopping IPC Server.");
				if (serviceHost != null)
					serviceHost.Close();
				Logger.Log(LogLevel.INFO, this, "Stop", "Stopped IPC Server.");
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "Stop", "Unable to stop IPC Server. Error: " + e.ToString());
			}
		}

		public Boolean IsActive()
		{
			// True only after Open succeeded and before the host is closed or faults.
			return serviceHost != null && serviceHost.State == CommunicationState.Opened;
		}
	}
}
