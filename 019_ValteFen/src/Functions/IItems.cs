using System.Collections.Generic;

namespace ValteFen.Functions
{
    /// <summary>
    /// A folder listing that is its own enumerator.
    /// </summary>
    public interface IItems<T> : IEnumerable<T>, IEnumerator<T>
    {
    }
}
