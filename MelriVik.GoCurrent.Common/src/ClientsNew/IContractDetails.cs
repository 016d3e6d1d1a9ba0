/*
 * Describes a contract by its type and binding type, with a settable service name and
 * file-transfer flag.
 */
using System;

namespace MelriVik.GoCurrent.Common.ClientsNew
{
    public interface IContractDetails
    {
        Type ContractType { get; }

        Type BindingType { get; }

        String ServiceName { get; set; }

        bool FileTransfer { get; set; }
    }
}
