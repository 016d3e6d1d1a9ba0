/*
 * Runs a caller-supplied call against servers named by GUID and keeps, per server, whether it was
 * last reachable and the last stored error. The list overload of Execute tries servers in order,
 * skips any marked offline and returns the first result that succeeds, together with that server's
 * GUID. The single-server Execute skips known-offline servers and marks a server offline only on
 * connection errors, while ExecuteTestConnection always calls the server and marks it offline on
 * any failure. Both pass failures to HandleException, which decides what is stored and what is
 * thrown. SetServerOnline and UpdateServerGuid change the same two dictionaries directly.
 */
using MelriVik.GoCurrent.Client.Common.Exceptions;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.UpdateService.Common.Rest;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace MelriVik.GoCurrent.Client.Common.Servers
{
    public class OnlineServersService
    {
        /// <summary>
        /// A server with no entry in _online has not been marked offline yet, so it is tried.
        /// </summary>
        public TReturn Execute<TReturn>(Func<Guid, ConnectionBucket, TReturn> method, ConnectionBucket connectionBucket, IEnumerable<Guid> serverGuids, out Guid onlineServer)
        {
            Exception exception = null;
            foreach (Guid serverGuid in serverGuids)
            {
                if (!_online.ContainsKey(serverGuid) || _online[serverGuid])
                {
                    // A non-connection failure is thrown by HandleException and leaves this loop,
                    // so only connection failures let the loop go on to the next server.
                    TReturn result = Execute(method, connectionBucket, serverGuid, out bool online);
                    if (online)
                    {
                        onlineServer = serverGuid;
                        return result;
                    }

                    // Only the first failing server's stored error is kept, and it is what gets
                    // rethrown if no server answers.
                    if (exception == null)
                        exception = GetError(serverGuid);
                }
            }

            // When the list is empty or every server was skipped as offline, no error was recorded
            // and the loop falls through to InvalidProgramException.
            if (exception != null)
                ExceptionDispatchInfo.Capture(exception).Throw();

            // Fallback, because of otherwise missing return statement.
            throw new InvalidProgramException();
        }

        public TReturn Execute<TReturn>(Func<Guid, ConnectionBucket, TReturn> method, ConnectionBucket connectionBucket, Guid serverGuid, out bool online, bool throwOnError = false)
        {
            online = false;
            // A server already marked offline is not called, and the method returns default with
            // online false.
            if (_online.ContainsKey(serverGuid) && !_online[serverGuid])
                return default;

            try
            {
                var result = method(serverGuid, connectionBucket);
                // A success marks the server online, which also adds an entry for a server seen
                // for the first time.
                online = _online[serverGuid] = true;
                return result;
            }
            catch (Exception exc)
            {
                // Only connection errors flip the flag, so an error such as a REST problem
                // response leaves the server counted as online.
                if (IsConnectionException(exc))
                    online = _online[serverGuid] = false;

                switch (exc)
                {
                    // One level of AggregateException is unwrapped so that HandleException
                    // classifies and wraps the real cause.
                    case AggregateException aggregateException:
                        HandleException(aggregateException.InnerException, serverGuid, throwOnError);
                        break;
                    default:
                        HandleException(exc, serverGuid, throwOnError);
                        break;
                }
            }

            // Reached only after a connection error with throwOnError false, because every other
            // case in HandleException throws.
            return default;
        }

        /// <summary>
        /// Unlike Execute, this does not skip servers marked offline, so a successful call brings
        /// such a server back online.
        /// </summary>
        public TReturn ExecuteTestConnection<TReturn>(Func<Guid, ConnectionBucket, TReturn> method, ConnectionBucket connectionBucket, Guid serverGuid, out bool online, bool throwOnError = false)
        {
            online = false;

            try
            {
                var result = method(serverGuid, connectionBucket);
                online = _online[serverGuid] = true;

                return result;
            }
            catch (Exception exc)
            {
                // Any failure marks the server offline, not just connection errors, before
                // HandleException may throw.
                online = _online[serverGuid] = false;

                switch (exc)
                {
                    case AggregateException aggregateException:
                        HandleException(aggregateException.InnerException, serverGuid, throwOnError);
                        break;
                    default:
                        HandleException(exc, serverGuid, throwOnError);
                        break;
                }
            }

            return default;
        }

        /// <summary>
        /// Returns null when no error has been stored for the server.
        /// </summary>
        public Exception GetError(Guid serverGuid)
        {
            if (!_errors.ContainsKey(serverGuid))
                return null;

            return _errors[serverGuid];
        }

        public void SetServerOnline(Guid server, bool online) => _online[server] = online;

        public bool? IsOnline(Guid server) => _online.ContainsKey(server) ? (bool?)_online[server] : null;

        /// <summary>
        /// Drops stored state for both GUIDs, so the new GUID starts unknown and is tried again by
        /// the list overload of Execute.
        /// </summary>
        public void UpdateServerGuid(Guid oldGuid, Guid newGuid)
        {
            if (oldGuid == newGuid)
                return;

            if (_errors.ContainsKey(oldGuid))
                _errors.Remove(oldGuid);

            if (_errors.ContainsKey(newGuid))
                _errors.Remove(newGuid);

            if (_online.ContainsKey(oldGuid))
                _online.Remove(oldGuid);

            if (_online.ContainsKey(newGuid))
                _online.Remove(newGuid);
        }

        public void HandleException(Exception exception, Guid serverGuid, bool throwOnError)
        {
            // Connection errors are wrapped with the server GUID and stored, and thrown only when
            // the caller asks for it.
            if (IsConnectionException(exception))
            {
                var newEx = new ServerInstanceException(exception, serverGuid);
                _errors[serverGuid] = newEx;

                if (throwOnError)
                    throw newEx;
            }
            else if (exception is ApiException<ProblemDetails> restException)
            {
                // REST problem responses are stored and always thrown, whatever throwOnError says.
                var newEx = RestProblemDetailsException.Create(restException, serverGuid);
                _errors[serverGuid] = newEx;

                throw newEx;
            }
            else if (exception is ServerInstanceException)
            {
                // An exception that is already a ServerInstanceException is rethrown with its
                // original stack trace and is not stored.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
            else
            {
                // Any other exception is wrapped and thrown without being stored, so GetError does
                // not return it.
                throw new ServerInstanceException(exception, serverGuid);
            }
        }

        /// <summary>
        /// Recurses through nested AggregateExceptions, so an aggregate that wraps a socket error
        /// counts as a connection error.
        /// </summary>
        public static bool IsConnectionException(Exception exception) => exception switch
                                                                         {
                                                                             AggregateException e => IsConnectionException(e.InnerException),
                                                                             SocketException    _ => true,
                                                                             HttpRequestException _ => true,
                                                                             WebException         _ => true,
                                                                             _                      => false
                                                                         };

        /// <summary>
        /// Last stored error per server GUID, read by GetError and by the list overload of Execute.
        /// </summary>
        private readonly Dictionary<Guid, Exception> _errors = new Dictionary<Guid, Exception>();
        /// <summary>
        /// Per server GUID, true when the last call succeeded and false when it failed. A missing
        /// key means unknown, which IsOnline reports as null.
        /// </summary>
        private readonly Dictionary<Guid, bool>      _online = new Dictionary<Guid, bool>();
    }
}
