/*
 * Wraps a SOAP management service behind one client. Start builds a channel for the given URL and
 * opens a session, the typed methods send protobuf messages through that session, and Stop ends
 * the session and closes the channel. Every request goes through SendMessage, which serializes the
 * payload, base64-encodes it, and tags it with the current session id and the request type's full
 * name, then decodes the reply the same way. The session id is shared state: StartSession writes
 * it, and SendMessage renews it when the service reports error code -2. Start must run before any
 * other call, since every request uses the channel it creates.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.IO;

namespace Device
{
    public class ManagementSvc : IManagementSvc
    {
        /// <summary>
        /// Channel proxy created by Initialize; it stays null until Start has run, so calling Stop
        /// or a send method first throws NullReferenceException.
        /// </summary>
        private managementsvcPortType _managementSvc = null;
        private ChannelFactory<managementsvcPortType> _channelFactory = null;
        /// <summary>
        /// Taken only around the write of _sessionId in StartSession.
        /// </summary>
        private object _lock = new object();
        private string _sessionId = string.Empty;

        public ManagementSvc()
        {
        }

        public void Start(string url)
        {
            try
            {
                // A repeated Start aborts the previous factory before Initialize replaces both
                // fields; no StopSession is sent for the old session.
                if (_channelFactory != null)
                {
                    _channelFactory.Abort();
                }

                Initialize(url);
                StartSession();
            }
            catch (Exception)
            {
                // Abort rather than Close after a failure, because Close throws on a faulted
                // communication object; the original exception is rethrown unchanged.
                if (_channelFactory != null)
                {
                    _channelFactory.Abort();
                }

                throw;
            }
        }

        public void Stop()
        {
            try
            {
                // The session is ended first because StopSession travels over the channel that
                // Close shuts.
                StopSession();

                if (_channelFactory != null)
                {
                    _channelFactory.Close();
                }
            }
            catch (Exception ex)
            {
                if (_channelFactory != null)
                {
                    _channelFactory.Abort();
                }

                throw;
            }
        }

        public message.operation.usermng.UpdateRealtimeUserStatusResponse UpdateRealtimeUserStatus(message.operation.usermng.UpdateRealtimeUserStatus updateRealtimeUserStatus)
        {
            try
            {
                message.operation.usermng.UpdateRealtimeUserStatusResponse response = null;
                // The int error code from SendMessage is dropped here, so callers see only the
                // decoded response, even after a retried call.
                SendMessage(updateRealtimeUserStatus, out response);

                return response;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public message.common.CommonResponse BatchUpdateInstrumentRealtimeInfo(message.realtime.BatchUpdateInstrumentRealtimeInfo batchUpdateInstrumentRealtimeInfo)
        {
            try
            {
                message.common.CommonResponse response = null;
                SendMessage(batchUpdateInstrumentRealtimeInfo, out response);

                return response;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public message.common.CommonResponse AddMessagePost(message.communication.AddmessagePost message)
        {
            try
            {
                global::message.common.CommonResponse response = null;
                SendMessage(message, out response);

                return response;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Initialize(string url)
        {
            try
            {
                string[] field = url.Split(':');
                bool secured = field[0] != "http";
                string userName = "system";
                string password = "MANAGEMENT_PASSWORD_PLACEHOLDER";

                if (secured)
                {
                    BasicHttpsBinding binding = new BasicHttpsBinding();
                    binding.Security.Mode = BasicHttpsSecurityMode.Transport;
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    // Size limits are raised to int.MaxValue so that large replies are not
                    // rejected by the binding's default quotas.
                    binding.MaxReceivedMessageSize = int.MaxValue;
                    binding.MaxBufferPoolSize = int.MaxValue;
                    binding.MaxBufferSize = int.MaxValue;

                    EndpointAddress endpoint = new EndpointAddress(url);
                    _channelFactory = new ChannelFactory<managementsvcPortType>(binding, endpoint);
                    _channelFactory.Credentials.UserName.UserName = userName;
                    _channelFactory.Credentials.UserName.Password = password;
                    _managementSvc = _channelFactory.CreateChannel();
                }
                else
                {
                    BasicHttpBinding binding = new BasicHttpBinding();
                    // TransportCredentialOnly sends Basic credentials over unencrypted HTTP; with
                    // the default mode, BasicHttpBinding would send none.
                    binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    binding.MaxReceivedMessageSize = int.MaxValue;
                    binding.MaxBufferPoolSize = int.MaxValue;
                    binding.MaxBufferSize = int.MaxValue;

                    EndpointAddress endpoint = new EndpointAddress(url);
                    _channelFactory = new ChannelFactory<managementsvcPortType>(binding, endpoint);
                    _channelFactory.Credentials.UserName.UserName = userName;
                    _channelFactory.Credentials.UserName.Password = password;
                    _managementSvc = _channelFactory.CreateChannel();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void StartSession()
        {
            try
            {
                StartSessionRequest request = new StartSessionRequest();
                StartSessionResponse response = _managementSvc.StartSession(request);

                // The session id is replaced under the lock. The response's ErrorCode is not
                // checked, so a failed start still stores whatever SessionID came back.
                lock (_lock)
                {
                    _sessionId = response.SessionID;
                }
            }
            catch(Exception)
            {
                throw;
            }
        }

        private void StopSession()
        {
            try
            {
                StopSessionRequest request = new StopSessionRequest();
                request.SessionID = _sessionId;

                _managementSvc.StopSession(request);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private int SendMessage<T, R>(T request, out R response) where T : class where R : class
        {
            try
            {
                byte[] requestBytes = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    // Protobuf-encodes the request, then base64 makes it fit the string
                    // MessageInput field.
                    ProtoBuf.Serializer.Serialize(ms, request);
                    requestBytes = ms.ToArray();
                }

                string inputMessage = Convert.ToBase64String(requestBytes);

                // MessageClass is T's full CLR type name, for example
                // "message.communication.AddmessagePost" for AddMessagePost.
                SendMessageRequest sendRequest = new SendMessageRequest() { SessionID = _sessionId, MessageClass = typeof(T).FullName, MessageInput = inputMessage, Response = 1 };
                SendMessageResponse sendResponse = _managementSvc.SendMessage(sendRequest);
                // A code of -2 is treated as an expired session: a new session is started and the
                // same request is resent once with the new id. A second -2 is not retried, and its
                // output is still decoded.
                if (sendResponse.ErrorCode == -2)
                {
                    // Session Expire
                    StartSession();
                    sendRequest.SessionID = _sessionId;
                    sendResponse = _managementSvc.SendMessage(sendRequest);
                }


                // MessageOutput must be valid base64; null or malformed text makes Convert throw,
                // and the exception propagates to the caller.
                byte[] responseBytes = Convert.FromBase64String(sendResponse.MessageOutput);

                response = default(R);
                using (Stream ms = new MemoryStream(responseBytes))
                {
                    response = ProtoBuf.Serializer.Deserialize<R>(ms);
                }

                // Returns the code from the last attempt, which is the retried call when a session
                // renewal happened.
                return sendResponse.ErrorCode;
            }
            catch (Exception ex)
            {
 
                throw;
            }
        }
    }
}
