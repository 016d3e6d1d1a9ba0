using System;
using System.IO;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services
{
    /// <summary>
    /// The credentials store of the client: AccessTokens.dat in the default client directory
    /// (common application data\MelriVik\UpdateService), where the client service's access tokens
    /// are saved.
    /// </summary>
    public static class PatCredentialRepositoryProvider
    {
        private static readonly Lazy<IPatCredentialsRepository> Repository = new Lazy<IPatCredentialsRepository>(() =>
            new PatServiceCredentialRepository(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "MelriVik", "UpdateService", "AccessTokens.dat")));

        public static IPatCredentialsRepository Get() => Repository.Value;
    }
}
