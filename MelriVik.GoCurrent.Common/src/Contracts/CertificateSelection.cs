/*
 * Serializable settings for finding a certificate in an X509 store. Enum values are written by
 * name, and the store defaults to the local machine's personal (My) store.
 */
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MelriVik.GoCurrent.Common.Contracts
{
    public class CertificateSelection
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public X509FindType FindType { get; set; }

        public object FindValue { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public StoreLocation StoreLocation { get; set; } = StoreLocation.LocalMachine;

        [JsonConverter(typeof(StringEnumConverter))]
        public StoreName StoreName { get; set; } = StoreName.My;
    }
}
