/*
 * Handles a WebException from a Pardot call. An HTTP 401, or a reply whose Pardot error code means
 * an invalid token, leads to a forced re-authentication of the instance and one more run of the
 * caller's delegate. Any other failure is handed to the response helper with the reply body.
 */
using System;
using System.IO;
using System.Net;
using Episerver.Marketing.Connector.Pardot;
using Episerver.Marketing.Connector.Pardot.Services.Helpers;

namespace EPiServer.Marketing.Connector.Pardot.Services
{
    public class ExceptionHandler : IExceptionHandler
    {
        private readonly IAuthenticator _authenticator;
        private readonly IPardotResponseHelper _responseHelper;

        public ExceptionHandler(IAuthenticator authenticator, IPardotResponseHelper responseHelper)
        {
            _authenticator = authenticator;
            _responseHelper = responseHelper;
        }

        /// <summary>
        /// On HTTP 401 or Pardot's invalid-token error, authenticates the instance again and runs
        /// the retry once. Any other failure is thrown as ApplicationException with the reply body.
        /// </summary>
        public T HandleTokenExpiredException<T>(WebException ex, Func<object> retryFunction, Guid instanceId)
        {
            var details = GetExceptionDetails(ex);
            // With no response, such as a timeout, the status is null and details is the exception
            // message. That message fails to parse as Pardot XML, so such failures take the error
            // branch.
            if ((ex.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.Unauthorized && !IsInvalidTokenError(details))
            {
                _responseHelper.ProcessErrors(details, ex);
            }

            // Ignoring the cache stores a fresh token. The retried call reads the token from the
            // cache, so it picks this one up. A failure of the retry itself propagates to the
            // caller and is not retried again.
            _authenticator.Authenticate(instanceId, true);
            return (T)retryFunction();
        }

        public string GetExceptionDetails(WebException ex)
        {
            if (ex.Response == null)
            {
                return ex.Message;
            }

            // This reads the reply stream to its end, so the body is fetched once here and passed
            // on as a string.
            using (var reader = new StreamReader(ex.Response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private bool IsInvalidTokenError(string details)
        {
            try
            {
                return _responseHelper.GetError(details).code == Constants.InvalidTokenErrorCode;
            }
            catch (Exception)
            {
                // the reply is not Pardot's XML
                return false;
            }
        }
    }
}
