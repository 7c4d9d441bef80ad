using System.ComponentModel.Composition;
using ValteFen.Functions;
using ValteFen.Helpers;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// The exclusion rules of local paths, read from Plugins\BaseBlacklist.xml; BlacklistFactory
    /// picks it for the same paths as Win32SessionFactory.
    /// </summary>
    [Export(typeof(IBlacklist))]
    [ExportMetadata("BlacklistType", @"^([a-zA-Z]:|[\\/])")]
    public class Win32Blacklist : BaseBlacklist
    {
    }
}
