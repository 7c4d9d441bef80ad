/*
 * Wraps a failed Baidu Cloud web call. When the server sent a response body, the body is parsed as
 * JSON into the error code and message that Code and ErrorMessage expose.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ElsaVio
{
    public class BaiduApiException : Exception
    {
        #region Subclasses
        /// <summary>
        /// Shape of the JSON error body; the DataMember names map the snake_case keys onto these
        /// properties.
        /// </summary>
        [DataContract]
        protected class ErroredResponse
        {
            #region Properties
            [DataMember(Name = "error_code")]
            public int ErrorCode { get; set; }

            [DataMember(Name = "error_msg")]
            public string ErrorMessage { get; set; }
            #endregion
        }
        #endregion

        #region Constructors
        public BaiduApiException(string message, WebException webException) : base(message, webException)
        {
            // A WebException without a response, such as a timeout, leaves Response null, so Code
            // reads 0 and ErrorMessage reads null.
            if (webException.Response != null)
            {
                using (var stream = webException.Response.GetResponseStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(ErroredResponse));
                    try
                    {
                        // A body that does not fit this contract throws SerializationException,
                        // which is caught so the exception can still be built, with Response null.
                        Response = serializer.ReadObject(stream) as ErroredResponse;
                    }
                    catch (SerializationException)
                    {
                        Response = null;
                    }
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Error code sent by Baidu Cloud server
        /// </summary>
        public int Code { get { return Response != null ? Response.ErrorCode : 0; } }
        /// <summary>
        /// Error message sent by Baidu Cloud server
        /// </summary>
        public string ErrorMessage { get { return Response != null ? Response.ErrorMessage : null; } }
        protected ErroredResponse Response { get; set; }
        #endregion
    }
}
