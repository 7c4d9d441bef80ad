using System;

namespace ValteFen.Functions
{
    /// <summary>
    /// A file or folder of a session. FullName is the path inside the session and TransportPath
    /// the path the transport uses; two items are equal when their FullNames are.
    /// </summary>
    public interface IItem : IDisposable, IEquatable<IItem>
    {
        byte[] AccessControl { get; set; }

        ItemAttributes Attributes { get; set; }

        DateTime CreationTimeUTC { get; set; }

        DateTime LastAccessTimeUTC { get; set; }

        DateTime LastWriteTimeUTC { get; set; }

        ulong Size { get; set; }

        Factories.ISession Session { get; }

        string TransportPath { get; }

        string FullName { get; }

        string Name { get; }

        IFolder Root { get; }

        IFolder Parent { get; }

        bool Exists { get; }

        bool IsBlacklisted { get; }

        void Move(string path, bool overwrite);
    }
}
