using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace QuateLix.Backup
{
    /// <summary>
    /// Keeps backup plan preferences in a list that must stay sorted by PlanID, case-insensitive,
    /// because SetPerferedState relies on BinarySearch over it.
    /// </summary>
    public class Preferences
    {
        /// <summary>
        /// Holds a list of the user's current backup plan preferences
        /// </summary>
        protected List<Preference> _preferences = new List<Preference>();

        public Preferences() { }

        /// <summary>
        /// This is an array of all of the user's current backup plan preferences
        /// </summary>
        [XmlElement("PreferedStates")]
        public Preference[] CategoryPreferences
        {
            // Serialization reads this getter, so saving also copies each entry's Selected into
            // its non-serialized Revert flag.
            get
            {
                List<Preference> list = new List<Preference>();
                Preference[] prefArray = _preferences.ToArray();

                foreach (Preference p in prefArray)
                {
                    // Entries without a SinkID are dropped on both read and write, so they never
                    // reach the XML file.
                    if (string.IsNullOrEmpty(p.SinkID))
                        continue;

                    p.Revert = p.Selected;
                    list.Add(p);
                }

                return list.ToArray();
            }
            set
            {
                // Assigned entries are kept in the order they come in and are not re-sorted, so
                // the sort order only holds if the XML was written sorted.
                _preferences.Clear();

                if (value != null)
                {
                    foreach (Preference p in value)
                    {
                        if (string.IsNullOrEmpty(p.SinkID))
                            continue;
                        _preferences.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Given a category, return that category's backup plan preferences
        /// </summary>
        /// <param name="CategoryID">Category to look up</param>
        /// <returns>A Pref object for the current category's preferences</returns>
        public Preference GetPreferedStateFromCategory(string CategoryID)
        {
            Preference pref = null;
            //Make a copy of the collection so another item doesn't get
            //added and break the sort.
            Preference[] prefArray = _preferences.ToArray();

            foreach (Preference p in prefArray)
            {
                // Case-insensitive match that returns the first entry for the category, or null if
                // there is none.
                if (string.Compare(p.CategoryID, CategoryID, true) == 0)
                {
                    pref = p;
                    break;
                }
            }

            return pref;
        }

        /// <summary>
        /// Given a preferences object, set their current settings in the class
        /// </summary>
        public void SetPerferedState(Preference preference)
        {
            // A negative result is the bitwise complement of the insert point, which keeps the
            // list sorted. For example, -3 means insert at 2. An entry with the same PlanID is
            // replaced rather than added again.
            int index = _preferences.BinarySearch(preference);

            if (index < 0)
            {
                _preferences.Insert(~index, preference);
            }
            else
            {
                _preferences[index] = preference;
            }

        }

        /// <summary>
        /// Given a path for a serialized prefrences object, this method
        /// tries to read it and return a preferences object.
        /// If the read fails, it returns an empty Preferences object.
        /// </summary>
        /// <param name="path">Location of serialized Preferences xml file</param>
        public static Preferences Deserialize(string path)
        {
            try
            {
                // Any failure, such as a missing file, bad XML or a DTD, yields an empty
                // Preferences instead of an exception.
                using (XmlTextReader reader = new XmlTextReader(new StreamReader(path)))
                {
                    // Rejects DTDs and never resolves external entities while reading the file.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    XmlSerializer serializer = new XmlSerializer(typeof(Preferences));
                    return serializer.Deserialize(reader) as Preferences;
                }
            }
            catch (Exception)
            {
                return new Preferences();
            }
        }

        /// <summary>
        /// Represents an Windows software backup plan's
        /// preferences
        /// </summary>
        [XmlRoot("PerferedState")]
        public class Preference : IComparable<Preference>
        {
            /// <summary>
            /// If TRUE, checks the network location of the
            /// backup destination
            /// </summary>
            public bool VerifyRequired;

            /// <summary>
            /// Backup plan's ID
            /// </summary>
            public string PlanID = string.Empty;

            /// <summary>
            /// Backup plan's location UID string
            /// </summary>
            public string SinkID = string.Empty;

            /// <summary>
            /// Backup plan's category (self backup, fave docs)
            /// </summary>
            public string CategoryID = string.Empty;

            /// <summary>
            /// If TRUE, backup was enabled with the
            /// previous session and will be restored
            /// to this setting for the current session
            /// </summary>
            [XmlIgnore]
            public bool Revert = true;

            /// <summary>
            /// Setting selected by the user
            /// </summary>
            public bool Selected = true;

            /// <summary>
            /// Whether the backup plan is paused
            /// </summary>
            public bool Paused = true;

            public Preference()
            {
            }

            public Preference(string plan)
            {
                PlanID = plan;
            }

            /// <summary>
            /// Orders and matches entries by PlanID alone, ignoring case. Passing null for other
            /// throws.
            /// </summary>
            public int CompareTo(Preference other)
            {
                return string.Compare(PlanID, other.PlanID, true);
            }
        }
    }
}
