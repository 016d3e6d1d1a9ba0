/*
 * A registry of contract details keyed by contract type, with a second map that records contracts
 * marked as derived from registered ones.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using MelriVik.GoCurrent.Common.Exceptions;

namespace MelriVik.GoCurrent.Common.ClientsNew
{
    public class ContractDetailsFactory
    {
        private readonly Dictionary<Type, IContractDetails> _contractsDetails = new Dictionary<Type, IContractDetails>();
        private readonly Dictionary<Type, Type> _fromContract = new Dictionary<Type, Type>();

        public void RegisterContract<TContract>(ContractDetails<TContract> contract) where TContract : class
        {
            // Registering the same contract type again replaces the earlier details.
            _contractsDetails[typeof(TContract)] = contract;
        }

        public void RegisterDerivedContract<TContract, TDerivedFromContract>()
        {
            // The base contract must already be registered, either directly or as a derived one,
            // before another contract can be marked as derived from it.
            if (!(ContainsContract<TDerivedFromContract>()))
            {
                throw new GoCurrentException("Contract not registered TDerivedFromContract.");
            }
            
            _fromContract[typeof(TContract)] = typeof(TDerivedFromContract);
        }

        public bool ContainsContract<TContract>()
        {
            if(_fromContract.ContainsKey(typeof(TContract))){
                return true;
            }

            return _contractsDetails.ContainsKey(typeof(TContract));
        }

        public ContractDetails<TContract> GetContractDetails<TContract>() where TContract : class
        {
            var type = typeof(TContract);
            // Only direct registrations are looked up; an unregistered type returns null, and the
            // cast relies on the stored details matching TContract.
            return _contractsDetails.ContainsKey(type) ? (ContractDetails<TContract>) _contractsDetails[type] : null;
        }
    }
}
