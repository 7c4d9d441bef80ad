/*
 * Builds one shared Category, on first access, from the extension file named by the "Documents"
 * app setting, and sorts the list before returning it.
 */
using System;

namespace WDBackupLibrary
{
    class CategoryDocuments : Category
    {
        static CategoryDocuments _instance;

        private CategoryDocuments()
        {
            // If the file is missing or unreadable, LoadXML logs the error and leaves the list
            // empty instead of throwing.
            LoadXML("Documents");

            _extensions.Sort();
        }

        public static Category Singleton
        {
            get
            {
                if( _instance == null )
                {
                    _instance = new CategoryDocuments();
                }

                return _instance;
            }
        }
    }
}
