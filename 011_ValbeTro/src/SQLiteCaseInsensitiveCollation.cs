using System;

namespace ValbeTro
{
    /// <summary>
    /// The NOCASE collation for every connection opened after registration, ignoring the case of
    /// all letters (SQLite's own NOCASE folds only ASCII).
    /// </summary>
    [SQLiteFunction(Name = "NOCASE", FuncType = FunctionType.Collation)]
    public class SQLiteCaseInsensitiveCollation : SQLiteFunction
    {
        public override int Compare(string param1, string param2)
        {
            return string.Compare(param1, param2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
