/*
 * Get reads and decrypts the whole Guid-keyed dictionary, while Add and Remove read it, change it
 * and write all of it back encrypted. The instance's lock covers each read-modify-write, so calls
 * on one instance never interleave; the lock belongs to the instance and is not shared with other
 * instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Models;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services
{
    /// <summary>
    /// Credentials per server in one file, as JSON encrypted with EncryptionHelper under the
    /// secret. The file is read on every call, so several repositories on one file stay in step.
    /// </summary>
    public class PatServiceCredentialRepository : IPatCredentialsRepository
    {
        private const string DefaultSecret = "MelriVik.GoCurrent.AccessTokens";

        private readonly string _filePath;
        private readonly string _secret;
        private readonly object _lock = new object();

        public PatServiceCredentialRepository(string filePath, string secret = null)
        {
            _filePath = filePath;
            // A null secret falls back to DefaultSecret, and reading passes Decrypt the same
            // secret that writing passes to Encrypt.
            _secret = secret ?? DefaultSecret;
        }

        public PatData Get(Guid serverId)
        {
            lock (_lock)
            {
                return Read().TryGetValue(serverId, out var data) ? data : null;
            }
        }

        public void Add(Guid serverId, string username, string password)
        {
            lock (_lock)
            {
                var all = Read();
                // The indexer replaces any entry for the server, so adding the same server twice
                // keeps only the latest credentials.
                all[serverId] = new PatData { Username = username, Password = password };
                Write(all);
            }
        }

        public void Remove(Guid serverId)
        {
            lock (_lock)
            {
                var all = Read();
                // Only a removed entry causes a write, so an unknown id leaves the file as it is
                // and never creates it.
                if (all.Remove(serverId))
                {
                    Write(all);
                }
            }
        }

        private Dictionary<Guid, PatData> Read()
        {
            // A missing file reads as an empty store, so Get returns null and the first Add
            // creates the file.
            if (!File.Exists(_filePath))
            {
                return new Dictionary<Guid, PatData>();
            }

            var json = EncryptionHelper.Decrypt(File.ReadAllText(_filePath), _secret);
            return JsonData<Dictionary<Guid, PatData>>.DeserializeFromString(json) ?? new Dictionary<Guid, PatData>();
        }

        private void Write(Dictionary<Guid, PatData> all)
        {
            // GetFullPath makes a bare file name such as "a.dat" yield the current folder rather
            // than an empty directory name, which CreateDirectory would reject.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
            File.WriteAllText(_filePath, EncryptionHelper.Encrypt(JsonData<Dictionary<Guid, PatData>>.SerializeToString(all), _secret));
        }
    }
}
