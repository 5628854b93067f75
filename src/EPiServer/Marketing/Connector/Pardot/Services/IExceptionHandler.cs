/*
 * Declares the handling of a token-expiry WebException through a retry callback for a given
 * instance, and the extraction of a WebException's details.
 */
using System;
using System.Net;

namespace EPiServer.Marketing.Connector.Pardot.Services
{
    public interface IExceptionHandler
    {
       T HandleTokenExpiredException<T>(WebException ex, Func<object> retryFunction, Guid instanceId);
       string GetExceptionDetails(WebException ex);
    }
}
