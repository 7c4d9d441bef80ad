using System;
using System.Globalization;
using System.Text;

namespace QuateLix.Model
{
    /// <summary>
    /// Holds the information entered on the product registration page.
    /// </summary>
    public class RegistrationInfo
    {
        #region Fields (8) 

        /// <summary>
        /// _serialNumber and _operatingSystem are not set by the constructor and stay null until
        /// assigned.
        /// </summary>
        private string _firstName,
                       _lastName,
                       _emailAddress,
                       _preferredLanguage,
                       _serialNumber,
                       _operatingSystem,
                       _countryCode;

        private bool _optIn;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Required constructor for utilities.ProductRegistrar
        /// </summary>
        public RegistrationInfo(string firstName, string lastName, string emailAddress)
        {
            // Empty strings are rejected too, and both cases throw ArgumentNullException with no
            // parameter name, so the message does not say which argument failed.
            if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName) || string.IsNullOrEmpty(emailAddress))
            {
                throw new ArgumentNullException();
            }

            this._firstName =  firstName;
            this._lastName = lastName;
            this._emailAddress = emailAddress;
            // Language and country are read once from the current culture and region, as
            // two-letter codes such as "en" and "US"; later culture changes do not update them.
            this._preferredLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            this._countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // Opt-in defaults to true.
            this._optIn = true;
        }

        #endregion Constructors 

        #region Properties (8) 

        /// <summary>
        /// Gets and Sets firstname
        /// </summary>
        public string FirstName
        {
            get { return this._firstName; }
            set { 
                // Same rule as the constructor, so first name, last name and email can never
                // become null or empty.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException();
                }

                this._firstName = value; 
            }
        }
        /// <summary>
        /// Gets and Sets lastname
        /// </summary>
        public string LastName
        {
            get { return this._lastName; }
            set {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException();
                }

                this._lastName = value;
            }
        }
        /// <summary>
        /// Gets and Sets email address
        /// </summary>
        public string EmailAddress
        {
            get { return this._emailAddress; }
            set {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException();
                }

                this._emailAddress = value;
            }
        }
        /// <summary>
        /// Gets and sets the preferred languate
        /// </summary>
        public string PreferredLanguage
        {
            get { return this._preferredLanguage; }
            // PreferredLanguage, SerialNumber, OperatingSystem and CountryCode take any value,
            // including null or empty.
            set { this._preferredLanguage = value; }
        }
        /// <summary>
        /// Gets and sets serial number.
        /// </summary>
        public string SerialNumber
        {
            get { return this._serialNumber; }
            set { this._serialNumber = value; }
        }
        /// <summary>
        /// Gets and sets if the operating system
        /// </summary>
        public string OperatingSystem
        {
            get { return this._operatingSystem; }
            set { this._operatingSystem = value; }
        }
        /// <summary>
        /// Gets and sets the country code.
        /// </summary>
        public string CountryCode
        {
            get { return this._countryCode; }
            set { this._countryCode = value; }
        }
        /// <summary>
        /// Gets and sets if the registrant has opted in to receive email
        /// notifications.
        /// </summary>
        public bool IsOptIn
        {
            get { return this._optIn; }
            set
            {
                this._optIn = value;
            }
        }

        #endregion Properties 

        #region Methods (1) 

        // Public Methods (1) 

        /// <summary>
        /// Returns a string representation of the info withing the registration object.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Only first name, last name and email are written, joined by commas with no escaping,
            // as in "First,Last,Email".
            sb.Append(this._firstName);
            sb.Append(",");
            sb.Append(this._lastName);
            sb.Append(",");
            sb.Append(this._emailAddress);

            return sb.ToString();
        }

        #endregion Methods 
    }
}
