using System.ComponentModel.Composition;
using ValteFen.Functions;
using ValteFen.Helpers;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// The exclusion rules of a Baidu account, read from Plugins\BaseBlacklist.xml; BlacklistFactory
    /// picks it for the same paths as BaiduSessionFactory.
    /// </summary>
    [Export(typeof(IBlacklist))]
    [ExportMetadata("BlacklistType", @"^(?i)baidu:")]
    public class BaiduBlacklist : BaseBlacklist
    {
    }
}
