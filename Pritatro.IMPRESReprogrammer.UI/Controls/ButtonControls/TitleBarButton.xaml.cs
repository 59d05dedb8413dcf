namespace Pritatro.IMPRESReprogrammer.UI.Controls.ButtonControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using CommonUtilsLib;
    using Loggerlib;

    /// <summary>
    /// Interaction logic for TitleBarButton.xaml
    /// </summary>
    public partial class TitleBarButton : Border
    {
        /// <summary>
        /// Delegate for OnClick event 
        /// </summary>
        /// <param name="sender">Command sender</param>
        public delegate void _OnClick(object sender);

        /// <summary>
        /// OnClick event is used for button click
        /// </summary>
        public event _OnClick OnClick;

        /// <summary>
        /// Full path of the image to be displayed
        /// </summary>
        private string _imgPath = null;

        /// <summary>
        /// Hilight brush for the border
        /// </summary>
        private static Brush m_hiBrush;

        /// <summary>
        /// Normal view outer thickness
        /// </summary>
        private static Thickness m_NormalOuterBrdr = new Thickness(0);

        /// <summary>
        /// Normal view inner border thickness
        /// </summary>
        private static Thickness m_NormalInnerBrdr = new Thickness(0);

        /// <summary>
        /// Mouse hi-light view outer border thickness
        /// </summary>
        private static Thickness m_HighOuterBrdr = new Thickness(0.5, 0, 0, 0);

        /// <summary>
        /// Mouse hi-light view inner border thickness
        /// </summary>
        private static Thickness m_HighInnerBrdr = new Thickness(0, 0, 0.5, 0);

        /// <summary>
        /// Button pressed outer border thickness
        /// </summary>
        private static Thickness m_PressedOuterBrdr = new Thickness(2, 1.5, 0, 0);

        /// <summary>
        /// Button pressed inner border thickness
        /// </summary>
        private static Thickness m_PressedInnerBrdr = new Thickness(0.5, 0, 0.5, 0);

        /// <summary>
        /// Normal view brush for the border
        /// </summary>
        private static Brush m_NormalBrush = new SolidColorBrush(Colors.Transparent);

        /// <summary>
        /// property used to set and get image path
        /// </summary>
        public string ImagePath
        {
            get
            {
                return _imgPath;

            }

            set
            {
                _imgPath = value;
            }
        }

        /// <summary>
        /// static constructor of TitleBarButton
        /// </summary>
        static TitleBarButton()
        {
            // Highlight brush: yellow at both corners fading to transparent between 0.4 and 0.7,
            // drawn along a 45 degree axis.
            TitleBarButton.m_hiBrush = new LinearGradientBrush(new GradientStopCollection(
                   new GradientStop[] {
                       new GradientStop(Colors.Yellow, 0.0),
                       new GradientStop(Colors.Transparent, 0.4),
                       new GradientStop(Colors.Transparent, 0.7),
                       new GradientStop(Colors.Yellow, 1)
                   }),
                    45);

            TitleBarButton.m_NormalBrush = new SolidColorBrush(Colors.Transparent);

        }

        /// <summary>
        /// TitleBarButton default constructor
        /// </summary>
        public TitleBarButton()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Event handler when mouse enter
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param> 
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            // Each visual state is a pair of thicknesses, outer for this border and inner for
            // brdrInner; hover draws thin left and right edges.
            this.SetBorderThickness(TitleBarButton.m_HighOuterBrdr, TitleBarButton.m_HighInnerBrdr);
            // Hover shows the image fully opaque; MouseLeave dims it back to 0.7.
            this.ImgCrtl.Opacity = 1;
        }

        /// <summary>
        /// Event handler when mouse leave
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            this.SetBorderThickness(TitleBarButton.m_NormalOuterBrdr, TitleBarButton.m_NormalInnerBrdr);
            this.ImgCrtl.Opacity = 0.7;
        }

        /// <summary>
        /// Event handler when MouseLeftButtonDown
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param> 
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressed state thickens the outer top and left edges (2 and 1.5) so the button looks
            // pushed in.
            this.SetBorderThickness(TitleBarButton.m_PressedOuterBrdr, TitleBarButton.m_PressedInnerBrdr);
            // The click fires on press, not on release, so it fires even if the pointer then
            // leaves before the button is let go. The null check covers the case of no
            // subscribers.
            if (this.OnClick != null)
                this.OnClick(this);
            // Marking the press handled stops it bubbling further, so ancestors do not also react
            // to it.
            e.Handled = true;
        }

        /// <summary>
        /// Event handler when MouseLeftButtonUp
        /// </summary>
        /// <param name="sender">Command sender</param>
        /// <param name="e">Routed event arguments</param>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Release returns to the hover state, not the normal state, because the pointer is
            // still over the button.
            this.SetBorderThickness(TitleBarButton.m_HighOuterBrdr, TitleBarButton.m_HighInnerBrdr);
        }

        /// <summary>
        /// SetBorderThickness to Normal and Pressed state
        /// </summary>
        /// <param name="outerThickness">Thickness to set for outer part of the border</param>
        /// <param name="innerThickness">Thickness to set for inner part of the border</param>
        private void SetBorderThickness(Thickness outerThickness, Thickness innerThickness)
        {
            // The outer value applies to this Border and the inner one to the nested brdrInner.
            this.BorderThickness = outerThickness;
            this.brdrInner.BorderThickness = innerThickness;
        }
    }
}
