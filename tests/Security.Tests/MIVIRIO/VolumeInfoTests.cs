using global::MIVIRIO;
using Xunit;

namespace Security.Tests.MIVIRIO
{
    public class VolumeInfoTests
    {
        [Fact]
        public void UnixPathIsItsOwnVolumeFormOnItsMountRoot()
        {
            // A Unix path is unchanged both as a volume and as a drive letter.
            Assert.Equal("/tmp/x/", VolumeInfo.PathAsVolume("/tmp/x/"));
            Assert.Equal("/tmp/x/", VolumeInfo.PathAsDriveLetter(VolumeInfo.PathAsVolume("/tmp/x/")));
            string root = VolumeInfo.RootFromPath("/tmp/x");
            Assert.StartsWith("/", root);
            Assert.EndsWith("/", root);
            // The root is a prefix of the path with a slash at each end: the mount it lies on.
            Assert.StartsWith(root, "/tmp/x/");
            Assert.Equal(root, VolumeInfo.VolumeDriveLetter(root));
        }

        [Fact]
        public void NormalizeVolumeGivesAFolderName()
        {
            // The \\?\ prefix is dropped, and colons and backslashes become underscores. So C:\
            // gives C__ and / gives _.
            Assert.Equal("Volume{1234}_", VolumeInfo.NormalizeVolume(@"\\?\Volume{1234}\"));
            Assert.Equal("C__", VolumeInfo.NormalizeVolume(@"C:\"));
            Assert.Equal("_", VolumeInfo.NormalizeVolume("/"));
        }

        [Fact]
        public void DatabaseFolderIsAUnixFolderOfCompanyAndProduct()
        {
            string folder = VolumeInfo.PathAsDriveLetter(SpecialFolderPath.AppDataPath());
            Assert.EndsWith("/" + SpecialFolderPath.CompanyName() + "/" + SpecialFolderPath.ProductName() + "/", folder);
        }
    }
}
