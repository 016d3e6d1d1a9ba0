/*
 * Builds WCF bindings, addresses and service hosts from a binding type plus three switches: file
 * transfer, Windows authentication and certificate security. GetBinding picks the concrete binding
 * and sets its security mode and credential types from the switches. It then sets size quotas per
 * type and common timeouts. GetAddress maps the same binding types to URI schemes. GetServiceHost
 * combines both with this machine's host name and adds certificates, metadata and web behaviour;
 * GetServiceHostPipe does the same for named pipes on localhost. Binding types outside the
 * supported five throw.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using MelriVik.GoCurrent.Common.Contracts;

namespace MelriVik.GoCurrent.Common
{
    public static partial class WcfUtil
    {
        /// <summary>
        /// Same as GetBinding with a Type, with the result cast to TBinding.
        /// </summary>
        public static TBinding GetBinding<TBinding>(bool fileTransfer = false, bool windowsAuthentication = false, bool secureWithCertificate = false)
            where TBinding : Binding, new()
        {
            return GetBinding(typeof (TBinding), fileTransfer, windowsAuthentication, secureWithCertificate) as TBinding;
        }

        /// <summary>
        /// Binding types are compared exactly, so a subclass of a supported binding reaches the
        /// final branch and throws NotImplementedException.
        /// </summary>
        public static Binding GetBinding(Type bindingType, bool fileTransfer = false, bool windowsAuthentication = false, bool secureWithCertificate = false)
        {
            Binding binding;

            if (bindingType == typeof (BasicHttpBinding))
            {
                binding = new BasicHttpBinding();

                // Only an unsecured BasicHttpBinding is available; asking for either kind of
                // security throws.
                if (windowsAuthentication || secureWithCertificate)
                {
                    throw new NotImplementedException("Security for BasicHttpBinding not implemented.");
                }
            }
            else if (bindingType == typeof(WebHttpBinding))
            {
                var b = new WebHttpBinding();
                binding = b;

                // A certificate means https, which needs transport security with or without
                // Windows credentials.
                if (secureWithCertificate)
                {
                    b.Security.Mode = WebHttpSecurityMode.Transport;
                }
                else if(windowsAuthentication)
                {
                    b.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
                }
                else
                {
                    b.Security.Mode = WebHttpSecurityMode.None;
                }

                // Windows credentials go on the transport, which the Transport or
                // TransportCredentialOnly mode chosen above provides whenever
                // windowsAuthentication is set.
                if (windowsAuthentication)
                {
                    b.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
                }
                else
                {
                    b.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                }

                // Streaming lets large files pass without buffering the whole message; the default
                // size quotas are left as they are.
                if (fileTransfer)
                {
                    b.TransferMode = TransferMode.Streamed;
                }
            }
            else if (bindingType == typeof(WSHttpBinding))
            {
                var b = new WSHttpBinding();
                binding = b;

                // The two switches give four modes: both gives TransportWithMessageCredential,
                // Windows only gives Message, certificate only gives Transport, and neither gives
                // None.
                if (windowsAuthentication && secureWithCertificate)
                {
                    b.Security.Mode = SecurityMode.TransportWithMessageCredential;
                }
                else if (windowsAuthentication && !secureWithCertificate)
                {
                    b.Security.Mode = SecurityMode.Message;
                }
                else if (!windowsAuthentication && secureWithCertificate)
                {
                    b.Security.Mode = SecurityMode.Transport;
                }
                else
                {
                    b.Security.Mode = SecurityMode.None;
                }

                if (windowsAuthentication)
                {
                    b.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
                }
                else
                {
                    b.Security.Message.ClientCredentialType = MessageCredentialType.None;
                }

                // Transport credentials stay None in every case; a Windows identity, when asked
                // for, travels at message level.
                b.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

                // File transfer lifts the message size cap but keeps buffered transfer and the
                // default reader quotas; otherwise messages and strings are capped at 25,000,000
                // bytes.
                if (fileTransfer)
                {
                    b.MaxReceivedMessageSize = long.MaxValue;
                }
                else
                {
                    b.MaxReceivedMessageSize = 25000000;
                    b.ReaderQuotas.MaxStringContentLength = 25000000;
                    b.ReaderQuotas.MaxBytesPerRead = 25000000;
                }
            }
            else if (bindingType == typeof(NetTcpBinding))
            {
                // Reliable sessions are switched off for every NetTcp binding.
                var b = new NetTcpBinding
                {
                    ReliableSession =
                    {
                        Enabled = false
                    }
                };
                binding = b;

                if (windowsAuthentication && secureWithCertificate)
                {
                    b.Security.Mode = SecurityMode.TransportWithMessageCredential;
                }
                else if (windowsAuthentication && !secureWithCertificate)
                {
                    b.Security.Mode = SecurityMode.Message;
                }
                else if (!windowsAuthentication && secureWithCertificate)
                {
                    b.Security.Mode = SecurityMode.Transport;
                }
                else
                {
                    b.Security.Mode = SecurityMode.None;
                }

                // Without Windows authentication the message credential type keeps its default.
                if (windowsAuthentication)
                {
                    b.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
                }
                
                b.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

                if (fileTransfer)
                {
                    b.MaxReceivedMessageSize = long.MaxValue;
                    b.TransferMode = TransferMode.Streamed;
                }

                // These limits apply to every NetTcp binding whatever fileTransfer is:
                // Int32.MaxValue for message size and reader quotas, and up to 100 queued and 100
                // pooled connections.
                b.MaxReceivedMessageSize = Int32.MaxValue;
                b.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                b.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
                b.ListenBacklog = 100;
                b.MaxConnections = 100;
            }
            else if (bindingType == typeof(NetNamedPipeBinding))
            {
                // Named pipes are available unsecured only; either security switch throws.
                if (windowsAuthentication || secureWithCertificate)
                {
                    throw new NotImplementedException("Security for NetNamedPipeBinding not implemented.");
                }
                binding = new NetNamedPipeBinding()
                {
                    MaxReceivedMessageSize = Int32.MaxValue,
                    ReaderQuotas =
                    {
                        MaxStringContentLength = Int32.MaxValue,
                        MaxArrayLength = Int32.MaxValue
                    },
                    MaxBufferSize = Int32.MaxValue
                };
            }
            else
            {
                throw new NotImplementedException();
            }

            // TimeSpan.MaxValue takes away the receive and send time limits, so long transfers and
            // idle channels are not cut off; opening still has to finish within one minute.
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            binding.SendTimeout = TimeSpan.MaxValue;
            binding.OpenTimeout = new TimeSpan(0, 1, 0);

            return binding;
        }

        /// <summary>
        /// Hosts serviceImpl on this machine's DNS name. A non-null certificateSelection switches
        /// on certificate security and https, for the metadata too.
        /// </summary>
        public static ServiceHost GetServiceHost<TBinding, TContract>(object serviceImpl, int port, string name, bool stream = false, bool windowsAuthentication = false, IServiceBehavior behavior = null, CertificateSelection certificateSelection = null)
            where TBinding : Binding, new()
        {
            // The same certificate flag chooses https in the address and certificate security in
            // the binding, so the two agree; the host name is this machine's DNS name.
            var uri = GetAddress<TBinding>(System.Net.Dns.GetHostName(), port, name, certificateSelection != null);
            var binding = GetBinding<TBinding>(stream, windowsAuthentication, certificateSelection != null);

            // Passing an object makes it the single service instance for all calls, which WCF
            // accepts only when its service behaviour uses InstanceContextMode.Single.
            var host = new ServiceHost(serviceImpl, new Uri(uri));

            if (certificateSelection != null)
            {
                host.Credentials.ServiceCertificate.SetCertificate(certificateSelection.StoreLocation,
                    certificateSelection.StoreName,
                    certificateSelection.FindType,
                    certificateSelection.FindValue);
            }

            // For SOAP HTTP bindings, metadata is published over HTTP GET (HTTPS GET with a
            // certificate) and through a "mex" endpoint.
            if(typeof(TBinding) == typeof(BasicHttpBinding) || typeof(TBinding) == typeof(WSHttpBinding))
            {
                // An existing metadata behaviour is reused and reconfigured; otherwise a new one
                // is created.
                var smd = host.Description.Behaviors.Find<ServiceMetadataBehavior>() ?? new ServiceMetadataBehavior();
                smd.HttpGetEnabled = certificateSelection == null;
                smd.HttpsGetEnabled = certificateSelection != null;
                host.Description.Behaviors.Add(smd);
                host.AddServiceEndpoint("IMetadataExchange", certificateSelection == null ? MetadataExchangeBindings.CreateMexHttpBinding() : MetadataExchangeBindings.CreateMexHttpsBinding(), "mex");
            }

            if (typeof(TBinding) == typeof(WebHttpBinding))
            {
                // Web endpoints are built explicitly so the WebHttpBehavior needed for plain HTTP
                // requests can be attached; the address is the full URI.
                var endpoint = new ServiceEndpoint(ContractDescription.GetContract(typeof(TContract)), binding, new EndpointAddress(uri));

                endpoint.Behaviors.Add(new WebHttpBehavior());

                host.AddServiceEndpoint(endpoint);
            }
            else
            {
                // An empty relative address puts the endpoint at the base address itself.
                host.AddServiceEndpoint(typeof(TContract), binding, "");
            }

            return host;
        }

        public static string GetAddress<TBinding>(string host, int port, string serviceName, bool secureWithCertificate)
        {
            return GetAddress(typeof(TBinding), host, port, serviceName, secureWithCertificate);
        }

        public static string GetAddress(Type bindingType, string host, int port, string serviceName, bool secure)
        {
            string prefix;
            string portSuffix = string.Format(":{0}", port);

            if (bindingType == typeof (NetTcpBinding))
            {
                prefix = "net.tcp";
            }
            else if (bindingType == typeof(WSHttpBinding) || bindingType == typeof(BasicHttpBinding) || bindingType == typeof(WebHttpBinding))
            {
                if (secure)
                {
                    prefix = "https";
                }
                else
                {
                    prefix = "http";
                }
            }
            else if (bindingType ==typeof(NetNamedPipeBinding))
            {
                prefix = "net.pipe";
                // Pipe addresses carry no port, so the port argument is ignored.
                portSuffix = "";
            }
            else
            {
                // Unsupported types throw a plain Exception here, unlike the
                // NotImplementedException from GetBinding.
                throw new Exception(string.Format("Unsupported binding {0}", bindingType));
            }

            // A null or empty name leaves off the trailing slash and path.
            if (String.IsNullOrEmpty(serviceName))
                return prefix + "://" + host.ToUpper() + portSuffix;

            return prefix + "://" + host.ToUpper() + portSuffix + "/" + serviceName;
        }

        public static ServiceHost GetServiceHostPipe(Type contract, object serviceImpl, string name)
        {
            var uri = GetAddress<NetNamedPipeBinding>("localhost", 0, name, false);
            var binding = GetBinding<NetNamedPipeBinding>();

            var host = new ServiceHost(serviceImpl);

            host.AddServiceEndpoint(contract, binding, uri);

            return host;
        }
    }
}
