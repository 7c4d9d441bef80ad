using System;
using System.Linq;
using System.Text.RegularExpressions;
using ValteFen.Factories;
using ValteFen.Helpers;
using Xunit;

namespace Security.Tests.ValteFen
{
    public class PathTests
    {
        /// <summary>
        /// A transport whose abstract paths read "nas:share/dir/", whose absolute paths lie under
        /// "/mnt/" and whose friendly paths start "NAS ".
        /// </summary>
        private class NasPath : global::ValteFen.Functions.BasePath
        {
            public NasPath()
            {
                AbstractRootPath = "nas:";
                AbsoluteRootPath = "/mnt/";
                FriendlyRootPath = "NAS ";
            }

            protected override Regex IsRootedExpression { get { return new Regex("^(nas:|/)"); } }
            protected override Regex IsRootedExpressionAbstract { get { return new Regex("^nas:"); } }
            protected override Regex IsRootedExpressionAbsolute { get { return new Regex("^/"); } }
            protected override Regex ParentExpression { get { return new Regex("^.+/"); } }
            protected override Regex FileNameExpression { get { return PathHelper.FileNameExpression; } }
            protected override Regex TokenizeExpression { get { return new Regex("/"); } }
            protected override char DirectorySeparatorChar { get { return '/'; } }
            protected override Regex ReplaceAbstractRootExpression { get { return new Regex("^nas:"); } }
            protected override Regex ReplaceAbsoluteRootExpression { get { return new Regex("^/mnt/"); } }
            protected override Regex RootExpression { get { return new Regex("^(nas:[^/]*/|/[^/]*/)"); } }
            protected override Regex RootExpressionAbstract { get { return new Regex("^nas:[^/]*/"); } }
            protected override Regex RootExpressionAbsolute { get { return new Regex("^/mnt/[^/]*/"); } }
        }

        [Fact]
        public void MapsAbstractAbsoluteAndFriendlyPaths()
        {
            var path = new NasPath();

            Assert.Equal("nas:share/dir/a.txt", path.GetAbstractPath("/mnt/share/dir/a.txt"));
            Assert.Equal("/mnt/share/dir/a.txt", path.GetAbsolutePath("nas:share/dir/a.txt"));
            Assert.Equal("NAS share/dir/", path.GetFriendlyPath("nas:share/dir/"));
            Assert.Equal("dir/a.txt", path.GetFriendlyPath("dir/a.txt"));
            Assert.Equal("/mnt/share/", path.GetAbsolutePathRoot("nas:share/dir/a.txt"));
            Assert.True(path.IsAbstractPath("nas:share/"));
            Assert.False(path.IsAbsolutePath("nas:share/"));
        }

        [Fact]
        public void SplitsPathsIntoParentNameAndExtension()
        {
            var path = new NasPath();

            Assert.Equal("nas:share/", path.GetParentDirectory("nas:share/dir/"));
            Assert.Equal("a.tar.gz", path.GetFileName("nas:share/dir/a.tar.gz"));
            Assert.Equal("a", path.GetFileNameWithoutExtension("nas:share/dir/a.tar.gz"));
            Assert.Equal(".gz", path.GetFileExtension("nas:share/dir/a.tar.gz"));
            Assert.False(path.HasExtension("nas:share/dir/"));
            Assert.True(path.IsFolder("nas:share/dir/"));
            Assert.Equal(new[] { "nas:share", "dir", "a.txt" }, path.Tokenize("nas:share//dir/a.txt/").ToArray());
        }

        [Fact]
        public void CombineKeepsARootedSecondPathAndJoinsWithTheSeparator()
        {
            var rooted = new Regex(@"^([a-zA-Z]:|\\)");

            Assert.Equal(@"C:\dir\a.txt", PathHelper.Combine(@"C:\dir", "a.txt", rooted));
            Assert.Equal(@"D:\b", PathHelper.Combine(@"C:\dir", @"D:\b", rooted));
            Assert.Equal("dir/a", PathHelper.Combine("dir", "a", rooted, '/'));
            Assert.Equal(@"C:\dir", PathHelper.Combine(@"C:\dir", string.Empty, rooted));
            Assert.Throws<ArgumentNullException>(() => PathHelper.Combine(null, "a", rooted));
        }

        [Fact]
        public void SessionFactoryGivesAPathItsPluginAndRefusesAPathNoneClaims()
        {
            // The static constructor composes the Plugins folder the build lays out: the local
            // disk plug-in claims a rooted path, and the factory itself refuses a path that no
            // transport claims.
            using (ISession session = SessionFactory.GetSession(System.IO.Path.GetTempPath(), string.Empty))
            {
                Assert.Equal("ValteFenWin32", session.GetType().Assembly.GetName().Name);
            }
            var refused = Assert.Throws<NotSupportedException>(() => SessionFactory.GetSession("unclaimed-transport:x", string.Empty));
            Assert.Equal(typeof(SessionFactory), refused.TargetSite.DeclaringType);
        }
    }
}
