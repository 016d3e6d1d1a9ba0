/*
 * Declares per-server credential storage: Add records a username and password, Get returns them as
 * PatData, and Remove deletes them.
 */
using System;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Models;

namespace MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces
{
    #region using directives

    #endregion

    public interface IPatCredentialsRepository
    {

        #region Public methods

        PatData Get(Guid serverId);

        void Add(Guid serverId, string username, string password);
        void Remove(Guid serverId);

        #endregion
    }
}
