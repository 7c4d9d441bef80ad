/*
 * Creates a single Category on first access and reuses it after that; its extensions come from the
 * file that the "Mail" app setting names.
 */
using System;

namespace WDBackupLibrary
{
    class CategoryMail : Category
    {
        static CategoryMail _instance;

        private CategoryMail()
        {
            LoadXML("Mail");

            // LoadXML inserts entries in search order and drops duplicates; this sort then
            // reorders the list with the default string comparer.
            _extensions.Sort();
        }

        public static Category Singleton
        {
            get
            {
                if( _instance == null )
                {
                    _instance = new CategoryMail();
                }

                return _instance;
            }
        }
    }
}
