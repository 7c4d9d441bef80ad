using System.Windows.Forms;

namespace QuateLix.Model
{
    /// <summary>
    /// Class to store the data used to format and name the DALMEVIA Drives
    /// </summary>
    public class FormatDriveData
    {
        #region Fields (2) 

        /// <summary>
        /// Both constructors assign both fields, so they stay null only when null is passed in.
        /// </summary>
        string _volumeName = null;
        string _deviceUniqueID = null;

        #endregion Fields 

        #region Methods (2) 

        // Public Methods (2) 

        public FormatDriveData(string deviceUniqueId)
            : this(deviceUniqueId, "New Volume")
        { }

        /// <summary>
        /// Values are stored without checks, so a null or empty id or name is kept as given. The
        /// one-argument constructor uses "New Volume" as the name.
        /// </summary>
        public FormatDriveData(string deviceUniqueId, string volumeName)
        {
            _deviceUniqueID = deviceUniqueId;
            _volumeName = volumeName;
        }

        #endregion Methods 

        #region Properties (2) 

        /// <summary>
        /// Gets and Sets the device unique ID of the drive to be formatted and renamed.
        /// </summary>
        public string DeviceUniqueId
        {
            get
            {
                return _deviceUniqueID;
            }
            set
            {
                _deviceUniqueID = value;
            }
        }

        /// <summary>
        /// Gets and Sets the new volume name of the drive to be formatted and renamed.
        /// </summary>
        public string VolumeName
        {
            get
            {
                return _volumeName;
            }
            set
            {
                _volumeName = value;
            }
        }

        #endregion Properties 
    }
}
