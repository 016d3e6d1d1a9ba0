/*
 * Loads ClientData.json from a client directory and makes sure it carries a non-empty identifier.
 * It also holds helpers that look up a local account's security identifier through WMI and cut a
 * slice out of that identifier. LoadData writes the file back only when it was missing or a new
 * identifier had to be created.
 */
using System.Management;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;

namespace MelriVik.GoCurrent.Client.Common.AppData;

public class ClientDataManagement
{
    public static JsonData<ClientData> LoadData(string clientDirectory)
    {
        string fileName = Path.Combine(clientDirectory, "ClientData.json");
        bool exists     = File.Exists(fileName);

        var jsonData = new JsonData<ClientData>(fileName, true);

        // An empty Guid means the file lacked an id or did not exist, so a fresh id is assigned
        // and the save is forced so that it persists.
        if (jsonData.Data.Id == Guid.Empty)
        {
            jsonData.Data.Id = Guid.NewGuid();
            exists                = false; //Force new save of file when new id is generated.
        }

        if (!exists)
            jsonData.Save();

        return jsonData;
    }

    private static string GetSecureIdsForDefaultAccountAndAdministrator(string userAccount = "Administrator")
    {
        // Backslashes and double quotes are escaped because the name is embedded inside a quoted
        // WQL string. A null account name becomes an empty name.
        var escapedUserAccount = (userAccount ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        var searcher = new ManagementObjectSearcher("Select * From Win32_UserAccount where LocalAccount=True and (Name=\"" + escapedUserAccount + "\")");
        foreach (var userData in searcher.Get())
        {
            string name = "";
            string sid  = "";
            foreach (var prop in userData.Properties)
            {
                if (prop.Name == "Name")
                {
                    name = prop.Value.ToString();
                }

                if (prop.Name == "SID")
                {
                    sid = prop.Value.ToString();
                }
            }

            // The loop returns the SID of the first result whose Name exactly equals the requested
            // account. If no result matches, the exception below is thrown.
            if (name == userAccount)
            {
                return sid;
            }
        }

        throw new GoCurrentException("Error when checking if new computer. Secure Identifier not found for " + userAccount + " account");
    }

    private static string GetDomainAndLocalIdFromSecureId(string secureIdentifier)
    {
        string[] splitSecureIdentifier = secureIdentifier.Split('-');
        // Takes five dash-separated parts starting at index 3, so S-1-5-21-a-b-c-500 gives
        // 21-a-b-c-500. An input with fewer than eight parts makes string.Join throw.
        return string.Join("-", splitSecureIdentifier, 3, 5);
    }
}
