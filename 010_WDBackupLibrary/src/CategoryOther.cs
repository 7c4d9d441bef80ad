/*
 * Merges the extension files of all five named categories into one list and answers with the
 * opposite test, so anything left outside them counts as "other".
 */
using System;

namespace WDBackupLibrary
{
    class CategoryOther : Category
    {
        static CategoryOther _instance;

        private CategoryOther()
        {
			LoadXML("Documents");
			// Each LoadXML call adds only extensions not already present, so an extension listed
			// under two categories appears once in the merged list.
			LoadXML("Mail");
			LoadXML("Movies");
			LoadXML("Music");
			LoadXML("Pictures");

            _extensions.Sort();
        }

        public static Category Singleton
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CategoryOther();
                }

                return _instance;
            }
        }

        public override bool IsExtensionIncluded(string extension)
        {
            int idx = _extensions.BinarySearch(extension, StringComparer.InvariantCultureIgnoreCase);
            // Inverted on purpose: ".xyz", found in no file, gives a negative index and so returns
            // true.
            bool included = idx < 0;
            return included;
        }
    }
}
