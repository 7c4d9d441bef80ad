/*
 * Defines a radio button that carries two extra bindable values, a drive-type choice from the enum
 * below and a text string, so styles and templates can read them. The static constructor points
 * the default style key at this type, so a theme style keyed by DriveRadioButton is used instead
 * of the plain RadioButton look.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuateLix.Controls
{
	public enum DriveRadioButtonTypes
	{
		Desktop,
		Laptop,
		MyBookStudio,
		MyBookStudioLX,
		MyBookElite,
		MyBookEssential,
		MyPassportStudio,
		MyPassportElite,
		MyPassportEssential,
		MyPassport,
		MyBookLive,
		MyBookLiveDuo,
		MyBookWorldEdition,
		MyBookWorldEditionII,
		ElveZa,
		MyBook3,
		MyPassportOnyxEssential,
		MyPassportOnyxStudio,
		MyPassportOnyxEssential_0748,
	};
	
	public class DriveRadioButton : RadioButton
    {
        //constructor
        static DriveRadioButton()
        {
            // Without this override the control would keep the RadioButton default style and
            // ignore any style defined for this type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DriveRadioButton), new FrameworkPropertyMetadata(typeof(DriveRadioButton)));
        }
        
        /// <summary>
        /// Registered without metadata, so DriveType defaults to the first enum member and Text
        /// defaults to null.
        /// </summary>
        public static DependencyProperty DriveTypeProperty = DependencyProperty.Register("DriveType", typeof(DriveRadioButtonTypes), typeof(DriveRadioButton));
        public static DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(DriveRadioButton));
        
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public DriveRadioButtonTypes DriveType
        {
            get { return (DriveRadioButtonTypes)GetValue(DriveTypeProperty); }
            set { SetValue(DriveTypeProperty, value); }
        }
    }
}
