/*
 * Inspects a failure from an HTTP send and, when it comes from a network or proxy problem, throws
 * NoInternetException or ProxySettingException in its place so the client app can react. It first
 * checks the type of the base exception. Then it either reads the WebException status directly or,
 * for HttpRequestException wrappers, serializes the inner exception to JSON to read its native
 * error code. When no rule matches, it returns without throwing and the caller keeps the original
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Torritix.Pla.P1.Common;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    internal static class InternetProxyExceptionHandler
    {
        /// <summary>
        /// Property names read from the JSON form of the socket exception or inner exception.
        /// </summary>
        private const string NATIVE_ERROR_CODE = "NativeErrorCode";
        private const string HTTP_EXCEPTION_MESSAGE_KEY = "Message";

        internal const string NO_INTENRET_EXCEPTION_MESSAGE = "No intertnet or Network disconnected.";

        /// <summary>
        /// Checks for Proxy or Network exceptions and throws corresponding exception if found for client app notification.
        /// </summary>
        /// <param name="exception"></param>
        internal static void CheckForAndThrowProxySettingsException(ProxySettings proxySettings, Exception exception)
        {
            // Nothing happens unless the innermost exception is an HttpRequestException, a
            // WebException or a SocketException.
            if(exception.GetBaseException().GetType() == typeof(HttpRequestException)
                || exception.GetBaseException().GetType() == typeof(WebException) 
                || exception.GetBaseException().GetType() == typeof(SocketException))
            {
                if (exception.GetBaseException().GetType() == typeof(WebException) 
                    || exception.GetBaseException().GetType() == typeof(SocketException)
                    || (exception.InnerException != null && exception.InnerException.GetBaseException().GetType() == typeof(WebException)))
                {
                    WebException exc;
                    if (exception.GetBaseException().GetType() == typeof(WebException) || exception.GetBaseException().GetType() == typeof(SocketException))
                    {                       
                        // The exception itself or the nearest one it wraps; a socket error that no
                        // WebException wraps leaves exc null, and the method returns.
                        exc = null;
                        for (var e = exception; e != null && exc == null; e = e.InnerException) exc = e as WebException;
                    }
                    else
                    {
                        exc = (WebException)exception.GetBaseException().InnerException;
                    }

                    // For connection and name-resolution failures: no network available gives
                    // NoInternetException, a configured proxy gives ProxySettingException, and a
                    // network with no proxy makes the method return.
                    if (exc?.Status == WebExceptionStatus.ConnectFailure || exc?.Status == WebExceptionStatus.NameResolutionFailure)
                    {     
                        if (!NetworkInterface.GetIsNetworkAvailable())
                        {
                            throw new NoInternetException(NO_INTENRET_EXCEPTION_MESSAGE);
                        }
                        else if (proxySettings != null)
                        {
                            throw new ProxySettingException(exc.Message, exc);
                        }
                    }
                    else if ((exc?.Response != null && ((HttpWebResponse)exc.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired) || exc?.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    {
                        // A 407 proxy response, or a failure to resolve the proxy name, counts as
                        // a proxy problem whether or not proxySettings is set.
                        throw new ProxySettingException(exc.Message, exc);
                    }
                }
                else if(exception.InnerException?.GetType() == typeof(HttpRequestException))
                {
                    // Serializing to JSON exposes NativeErrorCode without depending on the
                    // concrete type. A SocketException at the bottom is used directly; otherwise
                    // the HttpRequestException's own inner exception is serialized.
                    string exceptionJson = string.Empty;

                    // Serialization failures are swallowed, leaving exceptionJson empty so the
                    // checks below are skipped.
                    try
                    {
                        if(exception.InnerException?.GetBaseException()?.GetType() == typeof(SocketException))
                        {
                            exceptionJson = JsonConvert.SerializeObject((SocketException)exception.InnerException.GetBaseException());
                        }
                        else
                        {
                            exceptionJson = JsonConvert.SerializeObject(((HttpRequestException)exception.InnerException).InnerException);
                        }                       
                    }
                    catch (Exception)
                    {
                        //Supress conversion error if any...
                    }                    

                    if (!string.IsNullOrEmpty(exceptionJson))
                    {
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(exceptionJson);
                        int code;

                        // The code has to parse as an integer and be a member of
                        // HttpNativeErrorCode. A code such as 5 is ignored, while a listed code
                        // leads to the same network-then-proxy checks as above.
                        if (dict != null && dict.ContainsKey(NATIVE_ERROR_CODE) && Int32.TryParse(dict[NATIVE_ERROR_CODE].ToString(), out code) && Enum.IsDefined(typeof(HttpNativeErrorCode), code))
                        {
                            if (!NetworkInterface.GetIsNetworkAvailable())
                            {
                                throw new NoInternetException(NO_INTENRET_EXCEPTION_MESSAGE);
                            }
                            else if (proxySettings != null)
                            {
                                // Only the message text is carried and no inner exception is
                                // attached; a missing Message key gives an empty message.
                                throw new ProxySettingException(dict.ContainsKey(HTTP_EXCEPTION_MESSAGE_KEY) ? dict[HTTP_EXCEPTION_MESSAGE_KEY].ToString() : String.Empty);
                            }
                        }
                    }
                }
            }
        }
    }
}
