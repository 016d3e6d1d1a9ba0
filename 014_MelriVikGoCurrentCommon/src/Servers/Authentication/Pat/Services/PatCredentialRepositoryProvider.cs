using System;
using System.IO;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services
{
    /// <summary>
    /// The credentials store of the current user, in the user's local application data.
    /// </summary>
    public static class PatCredentialRepositoryProvider
    {
        private static readonly Lazy<IPatCredentialsRepository> Repository = new Lazy<IPatCredentialsRepository>(() =>
            new PatServiceCredentialRepository(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "MelriVik", "GoCurrent", "Credentials.dat")));

        public static IPatCredentialsRepository Get() => Repository.Value;
    }
}
