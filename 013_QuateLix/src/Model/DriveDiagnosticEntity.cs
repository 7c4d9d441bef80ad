/*
 * Stores a device unique id together with a SelfTestCodes value as a plain mutable pair. Callers
 * either pass both to the two-argument constructor or create it empty and set the properties
 * later.
 */
using WDDM;

namespace QuateLix.Model
{
    public class DriveDiagnosticEntity
    {
        #region Fields (2) 

        /// <summary>
        /// Stays null until it is set through the constructor or the property, and the code starts
        /// at the enum's default value.
        /// </summary>
        string _deviceUniqueId = null;
        SelfTestCodes _selfTestCode;		

        #endregion Fields 

        #region Constructors (2) 

        public DriveDiagnosticEntity() { }

        public DriveDiagnosticEntity(string deviceUniqueId, SelfTestCodes code)
        {
            _deviceUniqueId = deviceUniqueId;
            _selfTestCode = code;
        }

        #endregion Constructors 

        #region Properties (2) 

        public string DeviceUniqueId
        {
            get
            {
                return _deviceUniqueId;
            }

            set
            {
                _deviceUniqueId = value;
            }
        }

        public SelfTestCodes Code
        {
            get
            {
                return _selfTestCode;
            }

            set
            {
                _selfTestCode = value;
            }
        }

        #endregion Properties 
    }
}
