using System;
using System.Windows.Media.Imaging;
using Pritatro.IMPRESReprogrammer.UI.Properties;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    /// <summary>
    /// The UI's texts (Properties/Resources), images (Images/) and version display.
    /// </summary>
    public static class GenUtils
    {
        /// <summary>
        /// The text stored under key; a key with no text (a device's own progress message) is
        /// shown as it is.
        /// </summary>
        public static string GetResourceString(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture) ?? key;
        }

        /// <summary>
        /// An image shipped in the UI assembly's Images folder.
        /// </summary>
        public static BitmapImage GetBitmapImage(string name)
        {
            return new BitmapImage(new Uri("pack://application:,,,/Images/" + name));
        }

        /// <summary>
        /// The version shown in the About box: major.minor.build.
        /// </summary>
        public static string BuildNumber(string version)
        {
            Version parsed;
            return Version.TryParse(version, out parsed) && parsed.Build >= 0 ? parsed.ToString(3) : version;
        }
    }
}
