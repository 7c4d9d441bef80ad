using System;
using System.IO;
using ValteFen.Factories;
using Xunit;

namespace Security.Tests.ValteFenWin32
{
    /// <summary>
    /// A NAS share as the user interface names it ("&lt;host&gt;\&lt;share&gt;\") gets a session that
    /// signs in; local paths keep their plain session.
    /// </summary>
    public class NASSessionTests : IDisposable
    {
        private readonly string _config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nas-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_config, true);
        }

        [Fact]
        public void AShareOfAnUnreachableHostAsksForCredentialsAndRefusesTheLogin()
        {
            using (var session = SessionFactory.GetSession("nas-" + Guid.NewGuid().ToString("N") + "\\Public\\", _config) as ISessionAuthentication)
            {
                Assert.NotNull(session);
                Assert.False(session.HasValidCredentials);
                Assert.Throws<UnauthorizedAccessException>(() => session.Login());
            }
            Assert.False(SessionFactory.GetSession(_config, _config) is ISessionAuthentication);
            Assert.False(SessionFactory.GetSession("C:\\Users\\", _config) is ISessionAuthentication);
        }
    }
}
