using System.Xml.Serialization;

namespace Pritatro.IMPRESReprogrammer.UI
{
    /// <summary>
    /// The Class for storing the User options.
    /// </summary>
    [XmlRoot("UserData")]
    public class UserData
    {
        /// <summary>
        /// private memeber field of ChekVersion
        /// </summary>
        private ChekVersionMode chekVersionMode;

        /// <summary>
        /// Getting and Setting the value of ChekVersion
        /// </summary>
        public ChekVersionMode ChekVersion
        {
            // XmlSerializer fills this from the ChekVersion element of UserData.xml; when the
            // element is absent the enum default stays.
            get { return chekVersionMode; }
            set { chekVersionMode = value; }
        }
    }
}
