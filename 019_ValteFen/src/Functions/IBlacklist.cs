namespace ValteFen.Functions
{
    /// <summary>
    /// Exclusion rules: whether a path (with its attributes) is left out of backups.
    /// </summary>
    public interface IBlacklist
    {
        bool IsBlacklisted(string path);

        bool IsBlacklisted(string path, ItemAttributes attributes);
    }
}
