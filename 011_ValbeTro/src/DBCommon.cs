namespace ValbeTro
{
    /// <summary>
    /// Column names shared by the manifests' SQL; a parameter is DBFile.ParameterHead + the name.
    /// </summary>
    public static class DBCommon
    {
        public const string NameColumn = "Name";

        public const string ParentIDColumn = "ParentID";

        public const string Scheduled = "Scheduled";
    }
}
