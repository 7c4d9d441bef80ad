/*
 * Lazily builds the shared Category for the "Movies" app setting; LoadXML reads that setting's
 * file next to the assembly, and the list is then sorted.
 */
using System;

namespace WDBackupLibrary
{
    class CategoryMovies : Category
    {
        static CategoryMovies _instance;

        private CategoryMovies()
        {
            LoadXML("Movies");

            _extensions.Sort();
        }

        public static Category Singleton
        {
            get
            {
                if( _instance == null )
                {
                    _instance = new CategoryMovies();
                }

                return _instance;
            }
        }
    }
}
