/*
 * Native network error codes accepted by InternetProxyExceptionHandler; a NativeErrorCode outside
 * this list never leads to an exception on that path.
 */
namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    internal enum HttpNativeErrorCode
    {
        WSAETIMEDOUT = 10060,
        WSAHOST_NOT_FOUND = 11001,
        ERROR_INTERNET_TIMEOUT = 12002,
        ERROR_INTERNET_NAME_NOT_RESOLVED = 12007,
        ERROR_INTERNET_INCORRECT_USER_NAME = 12013,
        ERROR_INTERNET_INCORRECT_PASSWORD = 12014,
        ERROR_INTERNET_LOGIN_FAILURE = 12015,
        ERROR_INTERNET_NOT_PROXY_REQUEST = 12020,
        ERROR_INTERNET_CANNOT_CONNECT = 12029,
        ERROR_INTERNET_ITEM_NOT_FOUND = 12028,
        ERROR_INTERNET_INVALID_PROXY_REQUEST = 12033
    }
}
