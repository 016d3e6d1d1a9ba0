/*
 * Server calls for general information, ping, login with a Microsoft or personal token, attaching
 * a bearer token, creating tokens, and reading the current user.
 */
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;

public interface IServerContract : IServerBaseContract
{
	MelriVik.GoCurrent.Common.Servers.ServerContract.Models.ServerInfo? GetServerInfo();

	void Ping();

	LoginDto LoginWithMicrosoft(string token);

    LoginDto LoginWithPersonalToken(string username, string token);

    void AddBearerToken(string token);

	MicrosoftSettingsDto GetMicrosoftSettings();

	string  NewToken(string name, string? description, DateTimeOffset expirationDate);

	UserDto GetMe();
}
