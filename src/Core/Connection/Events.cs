/*
 * Event argument types for a received command and for a connection status change. Each one records
 * its creation time in UTC, so the timestamp marks when the object was built, not when a handler
 * reads it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Connection
{
	public class CommandReceivedEventArgs : EventArgs
	{
		public string RawCommand { get; }
		public JObject Command { get; }
		public string ClientId { get; }
		public DateTime ReceivedAt { get; }

		/// <summary>
		/// Every argument is required. A null in any of them throws ArgumentNullException, so
		/// handlers never see a null property here.
		/// </summary>
		public CommandReceivedEventArgs(string rawCommand, JObject command, string clientId)
		{
			RawCommand = rawCommand ?? throw new ArgumentNullException(nameof(rawCommand));
			Command = command ?? throw new ArgumentNullException(nameof(command));
			ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
			ReceivedAt = DateTime.UtcNow;
		}
	}

	public class ConnectionStatusChangedEventArgs : EventArgs
	{
		public ConnectionStatus Status { get; }
		public string Message { get; }
		public Exception Exception { get; }
		public DateTime ChangedAt { get; }

		public ConnectionStatusChangedEventArgs(
			ConnectionStatus status,
			string message = null,
			Exception exception = null)
		{
			Status = status;
			Message = message;
			Exception = exception;
			ChangedAt = DateTime.UtcNow;
		}
	}
}
