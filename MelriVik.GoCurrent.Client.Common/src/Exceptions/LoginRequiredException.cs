using System;

namespace MelriVik.GoCurrent.Client.Common.Exceptions
{
	public class LoginRequiredException : Exception
	{
		public string MicrosoftClientId { get; }
		public string MicrosoftAuthorityEndpoint { get; }
		public string ServerName { get; }
		public Guid ServerId { get; }

		/// <summary>
		/// Carries what is needed to start a sign-in for one server.
		/// </summary>
		public LoginRequiredException(string microsoftClientId, string microsoftAuthorityEndpoint, string serverName, Guid serverId) : base("Login is required.")
		{
			MicrosoftClientId = microsoftClientId;
			MicrosoftAuthorityEndpoint = microsoftAuthorityEndpoint;
			ServerName = serverName;
			ServerId = serverId;
		}
	}
}
