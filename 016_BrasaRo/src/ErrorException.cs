/*
 * Wraps any exception in one that carries a library-neutral ErrorCode along with the raw HRESULT.
 * The constructor reads the HRESULT and splits it into facility and code. It routes the code to
 * the Win32, runtime or HTTP mapper, then checks for socket, web and URI-format exceptions, each
 * of which may overwrite that first result. Each mapper except the socket one assigns Error only
 * for the values it lists, so an unlisted value keeps whatever was set before, starting from
 * Unknown. The public SetErrorFrom methods can also be called later to remap an existing instance.
 */
using System.Net;
using System.Net.Sockets;
namespace BrasaRo
{
    public class ErrorException : System.Exception
    {
        /// <summary>
        /// Categories callers can switch on. Each mapper folds many platform codes into one of
        /// these, so distinct causes, such as file-not-found and path-not-found, become the same
        /// value.
        /// </summary>
        public enum ErrorCode
        {
            NoErrors,

            Unknown,

            LockViolation,
            DiskFull,
            DeviceNotFound,

            ConnectionError,
            Timeout,

            InvalidArgument,

            BadRequest,
            Unauthorized,
            Forbidden,
            NotFound,
            MethodNotAllowed,
            OutOfRange,

            InternalServerError
        }

        /// <summary>
        /// Facility numbers compared with bits 16–28 of the HRESULT in the constructor to choose
        /// which mapper receives the low 16 bits.
        /// </summary>
        const int FACILITY_WIN32 = 7;
        const int FACILITY_HTTP = 25;
        const int FACILITY_URT = 19;

        /// <summary>
        /// Win32 system error codes that SetErrorFromWin32Error compares with the low 16 bits of a
        /// FACILITY_WIN32 HRESULT.
        /// </summary>
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_PATH_NOT_FOUND = 3;
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_INVALID_HANDLE = 6;

        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;

        const int ERROR_HANDLE_DISK_FULL = 39;

        const int ERROR_BAD_NETPATH = 53;
        const int ERROR_DEV_NOT_EXIST = 55;
        const int ERROR_DISK_FULL = 112;
        const int ERROR_BAD_PATHNAME = 161;
        const int ERROR_ALREADY_EXISTS = 183;
        const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
        const int ERROR_REMOTE_SESSION_LIMIT_EXCEEDED = 1220;
        const int ERROR_NO_NETWORK = 1222;
        const int ERROR_CONNECTION_REFUSED = 1225;

        /// <summary>
        /// WinHTTP codes are matched in the same Win32 switch, so they only map when the HRESULT's
        /// facility is FACILITY_WIN32.
        /// </summary>
        const int ERROR_WINHTTP_TIMEOUT = 12002;
        const int ERROR_WINHTTP_INTERNAL_ERROR = 12004;
        const int ERROR_WINHTTP_INVALID_URL = 12005;
        const int ERROR_WINHTTP_UNRECOGNIZED_SCHEME = 12006;
        const int ERROR_WINHTTP_NAME_NOT_RESOLVED = 12007;
        const int ERROR_WINHTTP_LOGIN_FAILURE = 12015;
        const int ERROR_WINHTTP_CANNOT_CONNECT = 12029;
        const int ERROR_WINHTTP_CONNECTION_ERROR = 12030;

        /// <summary>
        /// Runtime codes, compared with the low 16 bits only when the facility is FACILITY_URT.
        /// </summary>
        const int COR_E_ARGUMENTOUTOFRANGE = 5378;
        const int COR_E_TIMEOUT = 5381;
        const int COR_E_INVALIDOPERATION = 5385;
        const int COR_E_METHODACCESS = 5392;
        const int COR_E_NOTSUPPORTED = 5397;
        const int COR_E_FORMAT = 5431;
        const int COR_E_INSUFFICIENTMEMORY = 5437;
        const int COR_E_FILELOAD = 5665;
        const int COR_E_HOSTPROTECTION = 5696;

        /// <summary>
        /// Set to Unknown in the constructor; each later mapper that recognises its input
        /// overwrites it, so the last match wins.
        /// </summary>
        public ErrorCode Error { get; private set; }
        /// <summary>
        /// Raw HRESULT from Marshal.GetHRForException, kept even when no mapper recognises it; a
        /// value of zero skips the facility-based mapping entirely.
        /// </summary>
        public int SystemCode { get; private set; }

        /// <summary>
        /// Maps an HTTP status to an ErrorCode. Only the listed statuses assign; any other status
        /// keeps the current Error. The constructor also feeds it the low 16 bits of a
        /// FACILITY_HTTP HRESULT, so a code of 404 becomes NotFound.
        /// </summary>
        protected void SetErrorFromHttpStatus(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                    Error = ErrorCode.NoErrors;
                    break;

                case HttpStatusCode.BadRequest:
                    Error = ErrorCode.BadRequest;
                    break;

                case HttpStatusCode.Unauthorized:
                    Error = ErrorCode.Unauthorized;
                    break;

                case HttpStatusCode.Forbidden:
                    Error = ErrorCode.Forbidden;
                    break;

                case HttpStatusCode.NotFound:
                    Error = ErrorCode.NotFound;
                    break;

                case HttpStatusCode.MethodNotAllowed:
                    Error = ErrorCode.MethodNotAllowed;
                    break;

                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    Error = ErrorCode.OutOfRange;
                    break;

                case HttpStatusCode.InternalServerError:
                    Error = ErrorCode.InternalServerError;
                    break;

                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.GatewayTimeout:
                    Error = ErrorCode.Timeout;
                    break;

                case HttpStatusCode.BadGateway:
                case HttpStatusCode.UseProxy:
                    Error = ErrorCode.ConnectionError;
                    break;

                // These statuses leave Error as it was, which is Unknown if nothing earlier
                // matched.
                case HttpStatusCode.PaymentRequired:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.ProxyAuthenticationRequired:
                case HttpStatusCode.NotImplemented:
                case HttpStatusCode.ServiceUnavailable:
                    break;
            }
        }

        /// <summary>
        /// Maps the low 16 bits of a FACILITY_WIN32 HRESULT, covering both file-system and WinHTTP
        /// conditions. Unlisted codes leave Error unchanged.
        /// </summary>
        protected void SetErrorFromWin32Error(int sCode)
        {
            switch (sCode)
            {
                case ERROR_FILE_NOT_FOUND:
                case ERROR_PATH_NOT_FOUND:
                    Error = ErrorCode.NotFound;
                    break;

                case ERROR_ACCESS_DENIED:
                    Error = ErrorCode.Forbidden;
                    break;

                case ERROR_SHARING_VIOLATION:
                case ERROR_LOCK_VIOLATION:
                    Error = ErrorCode.LockViolation;
                    break;

                case ERROR_HANDLE_DISK_FULL:
                case ERROR_DISK_FULL:
                    Error = ErrorCode.DiskFull;
                    break;

                case ERROR_BAD_NETPATH:
                case ERROR_DEV_NOT_EXIST:
                    Error = ErrorCode.DeviceNotFound;
                    break;

                case ERROR_WINHTTP_TIMEOUT:
                    Error = ErrorCode.Timeout;
                    break;

                case ERROR_WINHTTP_CANNOT_CONNECT:
                case ERROR_WINHTTP_NAME_NOT_RESOLVED:
                case ERROR_WINHTTP_UNRECOGNIZED_SCHEME:
                case ERROR_WINHTTP_CONNECTION_ERROR:
                    Error = ErrorCode.ConnectionError;
                    break;

                case ERROR_WINHTTP_INTERNAL_ERROR:
                    Error = ErrorCode.InternalServerError;
                    break;

                case ERROR_WINHTTP_LOGIN_FAILURE:
                    Error = ErrorCode.Unauthorized;
                    break;
            }
        }

        /// <summary>
        /// Private counterpart for FACILITY_URT codes, reachable only through the constructor. For
        /// example, COR_E_FORMAT and COR_E_ARGUMENTOUTOFRANGE both become InvalidArgument.
        /// </summary>
        void SetErrorFromURTError(int sCode)
        {
            switch (sCode)
            {
                case COR_E_INVALIDOPERATION:
                    Error = ErrorCode.Unauthorized;
                    break;

                case COR_E_TIMEOUT:
                    Error = ErrorCode.Timeout;
                    break;

                case COR_E_INSUFFICIENTMEMORY:
                    Error = ErrorCode.DiskFull;
                    break;

                case COR_E_METHODACCESS:
                    Error = ErrorCode.MethodNotAllowed;
                    break;

                case COR_E_NOTSUPPORTED:
                    Error = ErrorCode.BadRequest;
                    break;

                case COR_E_HOSTPROTECTION:
                    Error = ErrorCode.Forbidden;
                    break;

                case COR_E_FILELOAD:
                    Error = ErrorCode.NotFound;
                    break;

                case COR_E_ARGUMENTOUTOFRANGE:
                case COR_E_FORMAT:
                    Error = ErrorCode.InvalidArgument;
                    break;
            }
        }

        /// <summary>
        /// Unlike the other mappers, this one always assigns, because the default case sends every
        /// unlisted SocketError to ConnectionError. As a result, an exception routed here never
        /// stays Unknown.
        /// </summary>
        public void SetErrorFromSocketException(SocketException ex)
        {
            switch (ex.SocketErrorCode)
            {
                case SocketError.Success:
                    Error = ErrorCode.NoErrors;
                    break;

                case SocketError.AccessDenied:
                    Error = ErrorCode.Forbidden;
                    break;

                case SocketError.InvalidArgument:
                    Error = ErrorCode.InvalidArgument;
                    break;

                case SocketError.TimedOut:
                    Error = ErrorCode.Timeout;
                    break;

                case SocketError.NoBufferSpaceAvailable:
                    Error = ErrorCode.DiskFull;
                    break;

                case SocketError.ProtocolNotSupported:
                case SocketError.OperationNotSupported:
                    Error = ErrorCode.BadRequest;
                    break;

                default:
                    Error = ErrorCode.ConnectionError;
                    break;
            }
        }

        /// <summary>
        /// An HttpWebResponse on the exception takes precedence: its status code decides the
        /// result, and Status is never consulted. Without such a response, only the listed
        /// WebExceptionStatus values assign.
        /// </summary>
        public void SetErrorFromWebException(WebException ex)
        {
            HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;

            if (httpWebResponse != null)
            {
                SetErrorFromHttpStatus(httpWebResponse.StatusCode);
                return;
            }

            switch (ex.Status)
            {
                case WebExceptionStatus.Timeout:
                    Error = ErrorCode.Timeout;
                    break;

                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    Error = ErrorCode.ConnectionError;
                    break;

                // Receive and send failures leave Error unchanged.
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                    break;
            }
        }

        /// <summary>
        /// The wrapped exception's message is reused. A null ex throws at the base call, since
        /// ex.Message is read there before the body runs.
        /// </summary>
        public ErrorException(System.Exception ex) : base(ex.Message, ex)
        {
            Error = ErrorCode.Unknown;

            SystemCode = System.Runtime.InteropServices.Marshal.GetHRForException(ex);

            if (SystemCode != 0)
            {
                // The facility occupies bits 16–28. The mask also strips the sign bits that the
                // arithmetic shift copies in for failure HRESULTs. For example, 0x80070005 shifts
                // to 0xFFFF8007, which masks to 7 (FACILITY_WIN32), and the low 16 bits give 5,
                // which maps to Forbidden.
                int facilityCode = ((SystemCode >> 16) & 0x1fff);
                int sCode = SystemCode & 0xffff;

                switch(facilityCode)
                { 
                    case FACILITY_WIN32:
                        SetErrorFromWin32Error(sCode);
                        break;

                    case FACILITY_URT:
                        SetErrorFromURTError(sCode);
                        break;

                    case FACILITY_HTTP:
                        SetErrorFromHttpStatus((HttpStatusCode)sCode);
                        break;
                }
            }
            // The socket checks run after the HRESULT mapping and replace its result. They then
            // return, so nothing later can change it.
            SocketException socketException = ex as SocketException;

            if(socketException != null)
            {
                SetErrorFromSocketException(socketException);
                return;
            }

            // A SocketException wrapped one level deep as the inner exception is handled the same
            // way; deeper nesting is not searched.
            socketException = ex.InnerException as SocketException;

            if(socketException != null)
            {
                SetErrorFromSocketException(socketException);
                return;
            }

            // There is no return here, but a WebException cannot also be a UriFormatException, so
            // the final check cannot override this result.
            WebException webException = ex as WebException;
            if(webException != null)
            {
                SetErrorFromWebException(webException);
            }

            // Malformed URIs are reported as BadRequest regardless of what the HRESULT mapping
            // chose.
            System.UriFormatException formatException = ex as System.UriFormatException;
            if(formatException != null)
            {
                Error = ErrorCode.BadRequest;
            }
        }
    }
}
