/*
 * One-way converter that shows a backup category GUID as its localized name by comparing it with
 * six fixed category GUIDs, the same strings RulesEngineProxy uses as category keys; ConvertBack
 * throws.
 */
using System;
using System.Windows.Data;

namespace QuateLix.Converters
{
    public class CategoryGuidToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // ToString means a null value throws a NullReferenceException here, so the binding
            // must supply a Guid or its string form.
            string category = value.ToString();
            // ignoreCase true lets the GUID text match in either letter case, so an upper-case
            // GUID string maps to the same name as the lower-case one.
            if (String.Compare("f3bc90b5-6f14-41d3-abab-35bd837b3b6b", category, true) == 0)
            {
                return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_DOCUMENTS", null);
            }
            else if (String.Compare("64922e64-4c9a-45bc-bc84-b889fc50553c", category, true) == 0)
            {
                return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_MAIL", null);
            }
            else if (String.Compare("631e23d7-b381-44d5-8201-4204fe508cf3", category, true) == 0)
            {
                return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_MOVIES", null);
            }
            else if (String.Compare("891fd160-92b3-4c13-bcdb-6688053906ff", category, true) == 0)
            {
                return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_MUSIC", null);
            }
            else if (String.Compare("31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6", category, true) == 0)
            {
                return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_OTHER", null);
            }
            else if (String.Compare("5de283e7-7e31-4c19-800a-0edf9cee3664", category, true) == 0)
            {
                return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_PICTURES", null);
            }
            // Any other value falls through and is shown as its raw string, so an unknown category
            // is never blank.
            return category;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
