/*
 * Checks how ErrorException turns the exception it wraps into an ErrorCode, using an HResult, a
 * WebException status, or an inner SocketException's error.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BrasaRo;
using Xunit;

namespace Security.Tests.BrasaRo
{
    public class ErrorExceptionTests
    {
        [Fact]
        public void ClassifiesIoWebAndSocketFailures()
        {
            Assert.Equal(ErrorException.ErrorCode.LockViolation,
                new ErrorException(new IOException("locked", unchecked((int)0x80070020))).Error);
            Assert.Equal(ErrorException.ErrorCode.ConnectionError,
                new ErrorException(new WebException("down", WebExceptionStatus.ConnectFailure)).Error);
            // Timeout comes from the inner SocketException's TimedOut error, because the outer
            // IOException carries only a message.
            Assert.Equal(ErrorException.ErrorCode.Timeout,
                new ErrorException(new IOException("wrapped", new SocketException((int)SocketError.TimedOut))).Error);
        }
    }
}
