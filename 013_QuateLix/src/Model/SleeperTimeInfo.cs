namespace QuateLix.Model
{
    /// <summary>
    /// Use this class to encapsulate the information point to a specific time amount
    /// for the power management and sleep amount.
    /// </summary>
    public class SleeperTimeInfo
    {
        #region Constants (6) 

        /// <summary>
        /// Each constant is minutes times 600 ((1000 * 60) / 100); for example Actual10Minutes =
        /// 6000 and Actual90Minutes = 54000.
        /// </summary>
        public const uint Actual10Minutes = ((1000 * 60) / 100) * 10;
        public const uint Actual15Minutes = ((1000 * 60) / 100) * 15;
        public const uint Actual30Minutes = ((1000 * 60) / 100) * 30;
        public const uint Actual45Minutes = ((1000 * 60) / 100) * 45;
        public const uint Actual90Minutes = ((1000 * 60) / 100) * 90;
        /// <summary>
        /// Built from 480 minutes: 480 * 600 = 288000.
        /// </summary>
        public const uint ActualNeverMinutes = ((1000 * 60) / 100) * 480;

        #endregion Constants 

        #region Fields (2) 

        string _description = null;
        uint _displayTime = 0;		

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// sleepTime is stored as DisplayTime in minutes and is not converted; passing an Actual
        /// constant here would be multiplied by 600 again in ActualTime.
        /// </summary>
        public SleeperTimeInfo(string description, uint sleepTime)
        {
            _description = description;
            _displayTime = sleepTime;
        }

        #endregion Constructors 

        #region Properties (3) 

        /// <summary>
        /// Gets and Sets the display description for the sleep time.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Gets and Set the time in minutes.  This is converted by the
        /// ActualTime property.
        /// </summary>
        public uint DisplayTime
        {
            get { return _displayTime; }
            set { _displayTime = value; }
        }

        /// <summary>
        /// Gets the converted value for the IdleTime
        /// </summary>
        public uint ActualTime
        {
            get
            {
                // uint.MaxValue is passed through unchanged; any other value is multiplied by 600,
                // e.g. 15 gives 9000. Values above 7158278 wrap around in an unchecked context.
                uint actualTime = uint.MaxValue;

                if (this._displayTime != uint.MaxValue)
                    actualTime = this._displayTime * ((1000 * 60) / 100);

                return actualTime;
            }
        }

        #endregion Properties 

        #region Methods (1) 

        // Public Methods (1) 

        /// <summary>
        /// Return the description time for the string of the object.
        /// </summary>
        public override string ToString()
        {
            // Null when the object was constructed with a null description.
            return _description;
        }

        #endregion Methods 
    }
}
