/*
 * Refreshes the locally stored source list from a server over an update-contract channel.
 * UpdateFromServer reads the stored list and asks the server for a newer one, sending the stored
 * timestamp and server Guid. It hands the result to the service's Update, including null when the
 * server reports no change.
 */
using System;
using System.ServiceModel;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Helpers;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Common.Utils
{
    public static class WcfExtensions
    {
        public static void UpdateFromServer(this SourceListService sourceListService, IChannelWrapper<IUpdateContract> channel)
        {
            SourceList storedSourceList = sourceListService.GetSourceList();

            SourceList sourceListFromServer = GetSourceListFromServer(
                channel, 
                storedSourceList.GetTimestampWithBreakingProtection(), 
                storedSourceList?.ServerGuid);

            sourceListService.Update(sourceListFromServer);
        }

        /// <summary>
        /// Either value may be null; the request carries them as given.
        /// </summary>
        private static SourceList GetSourceListFromServer(IChannelWrapper<IUpdateContract> channel, DateTime? timestamp, Guid? serverGuid)
        {
            var request = new GetSourceListRequest
            {
                Timestamp = timestamp,
                ServerGuid = serverGuid,
            };

            var response =
                channel.Execute(c => c.GetSourceList(request));

            // Null JSON, not an empty string, is the server's signal for no change; any other text
            // is parsed as a SourceList.
            if (response.SourceListJson == null)
            {
                //There are not changes on the server
                return null;
            }

            return JsonData<SourceList>.DeserializeFromString(response.SourceListJson);
        }
    }
}
