using System;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget hides the contents a password
    /// </summary>
    public class PasswordWidget : TextWidget
    {
        /// <summary>
        ///     Sets the default function to use to decrypt values captured by all password widgets.
        ///     This function be overridden for each PasswordWidget if needed.
        /// </summary>
        public static Func<string, string> DefaultDecrypter { get; set; }

        /// <summary>
        ///     Sets the default function to use to encrypt values captured by all password widgets.
        ///     This function be overridden for each PasswordWidget if needed.
        /// </summary>
        public static Func<string, string> DefaultEncrypter { get; set; }

        /// <summary>
        ///     Sets the function to use to decrypt values captured by this password widget.
        /// </summary>
        public Func<string, string> Decrypter { get; set; }

        /// <summary>
        ///     Sets the function to use to encrypt values captured by this password widget.
        /// </summary>
        public Func<string, string> Encrypter { get; set; }

        /// <summary>
        /// The defaults are copied at construction, so changing them later leaves existing widgets
        /// unchanged. Without defaults, both functions return the text as is.
        /// </summary>
        public PasswordWidget()
        {
            Control.UseSystemPasswordChar = true;
            if (DefaultDecrypter != null)
                Decrypter = DefaultDecrypter;
            else
                Decrypter = text => text;
            if (DefaultEncrypter != null)
                Encrypter = DefaultEncrypter;
            else
                Encrypter = text => text;
        }

        /// <summary>
        /// Incoming values are taken as encrypted and decrypted for display; obj must be a string
        /// or null.
        /// </summary>
        public override void SetValue(object obj)
        {
            Control.Text = Decrypter((string) obj);
        }

        /// <summary>
        /// Callers receive the encrypted form; GetClearTextValue returns the typed text.
        /// </summary>
        public override object GetValue()
        {
            return Encrypter(Control.Text);
        }

        public string GetClearTextValue()
        {
            return Control.Text;
        }
    }
}
