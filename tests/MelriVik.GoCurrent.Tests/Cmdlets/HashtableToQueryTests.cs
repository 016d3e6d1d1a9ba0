/*
 * Checks that ConvertToPackageQuery converts hashtable values. The string "True" becomes
 * UpdateInstance = true and the number 5 becomes InstanceName "5". A value such as "maybe" throws
 * an ArgumentException whose message names UpdateInstance.
 */
using System.Collections;
using MelriVik.GoCurrent.Client.Management.Helpers;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Cmdlets;

public class HashtableToQueryTests
{
    [Fact]
    public void UpdateInstanceAndInstanceName_GivenAsTextOrNumber_AreConverted()
    {
        var query = HashtableToQueryClient.ConvertToPackageQuery(new Hashtable { { "Id", "sample-site" }, { "UpdateInstance", "True" }, { "InstanceName", 5 } }, null);

        Assert.True(query.UpdateInstance);
        Assert.Equal("5", query.InstanceName);
        var error = Assert.Throws<ArgumentException>(() => HashtableToQueryClient.ConvertToPackageQuery(new Hashtable { { "Id", "sample-site" }, { "UpdateInstance", "maybe" } }, null));
        Assert.Contains("UpdateInstance", error.Message);
    }
}
