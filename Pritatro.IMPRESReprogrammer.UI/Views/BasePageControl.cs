namespace Pritatro.IMPRESReprogrammer.UI.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Represents a control that provides the base for all pages to be loaded dynamically.
    /// </summary>
    public class BasePageControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the BasePageControl class.
        /// </summary>
        public BasePageControl()
        {
        }
    }
}
