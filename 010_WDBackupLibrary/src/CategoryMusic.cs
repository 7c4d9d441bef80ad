/*
 * Holds one Category, created on first use, whose extension list is loaded from the file named by
 * the "Music" app setting and then sorted.
 */
using System;

namespace WDBackupLibrary
{
    class CategoryMusic : Category
    {
        static CategoryMusic _instance;

        private CategoryMusic()
        {
            LoadXML("Music");

            _extensions.Sort();
        }

        public static Category Singleton
        {
            get
            {
                if( _instance == null )
                {
                    _instance = new CategoryMusic();
                }

                return _instance;
            }
        }
    }
}
