/*
 * The "Pictures" app setting names the file that fills this Category's extension list; the
 * instance is created on first access, sorted, and then reused.
 */
using System;

namespace WDBackupLibrary
{
    class CategoryPictures : Category
    {
        static CategoryPictures _instance;

        private CategoryPictures()
        {
            LoadXML("Pictures");

            _extensions.Sort();
        }

        public static Category Singleton
        {
            get
            {
                if( _instance == null )
                {
                    _instance = new CategoryPictures();
                }

                return _instance;
            }
        }
    }
}
