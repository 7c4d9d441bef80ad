using System.ComponentModel.Composition;
using ValteFen.Functions;
using ValteFen.Helpers;

namespace ValteFenDropbox.Functions
{
    /// <summary>
    /// The exclusion rules of a Dropbox account, read from Plugins\BaseBlacklist.xml; BlacklistFactory
    /// picks it for the same paths as DropboxSessionFactory.
    /// </summary>
    [Export(typeof(IBlacklist))]
    [ExportMetadata("BlacklistType", @"^(?i)dropbox:")]
    public class DropboxBlacklist : BaseBlacklist
    {
    }
}
