/*
 * Validation rule for WPF bindings that rejects text that is too short, too long, or contains
 * characters not allowed in file names. It returns the configurable ErrorMessage on failure.
 * SaveDataDialog only loads its XAML.
 */
using System;
using System.Windows.Controls;
using System.Globalization;
using System.IO;

namespace Velsavel.Products.Cyvevo.CLUConfig
{
    public class ConfigFTPValidationRule : ValidationRule
    {
        private int _minimumLength = 0;

        public int MinimumLength
        {
            get { return _minimumLength; }
            set { _minimumLength = value; }
        }

        /// <summary>
        /// A value of zero or less turns off the upper length check in Validate.
        /// </summary>
        private int _maximumLength = 64;

        public int MaximumLength
        {
            get { return _maximumLength; }
            set { _maximumLength = value; }
        }

        private string _errorMessage = "Can not use invalid filename characters";

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);
            // Null is checked as an empty string. With the default MinimumLength of 0 it passes,
            // but a positive minimum rejects it.
            String stringToValidate = (value ?? string.Empty).ToString();

            // Test for minimum length, maximum length and invalid filename characters
            if (stringToValidate.Length < this.MinimumLength ||
                (this.MaximumLength > 0 && stringToValidate.Length > this.MaximumLength) ||
                stringToValidate.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                result = new ValidationResult(false, ErrorMessage);
            }

            return result;
        }
    } 

    /// <summary>
    /// Interaction logic for SaveDataDialog.xaml
    /// </summary>
    public partial class SaveDataDialog : System.Windows.Window
    {
        public SaveDataDialog()
        {
            InitializeComponent();
        }
    }
}
