/*
 * Holds the application-wide controller that builds the main window's content and keeps every page
 * it has created for reuse. The single instance is created on first use of the class. Its
 * constructor stops the device service if it is running, then loads devices through the view
 * model. Launch code calls InitializeAppSetting, assigns MainWindow, then GetActiveView.
 * GetActiveView places a cached or newly created page under a fresh toolbar in that window and may
 * open the communication-module dialog. Failures in these steps are logged rather than thrown.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using Pritatro.IMPRESReprogrammer.UI.Controls.UserControls;
using Pritatro.IMPRESReprogrammer.UI.ViewModels;
using Pritatro.IMPRESReprogrammer.UI.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.IO;

namespace Pritatro.IMPRESReprogrammer.UI
{
    public sealed class AppLoader
    {
        /// <summary>
        /// Created eagerly and returned by GetAppLoader; because the only constructor is private,
        /// this is the sole instance.
        /// </summary>
        private static readonly AppLoader _thisInstance = new AppLoader();

        //The Dictionary of all Loaded Pages
        private Dictionary<string, BasePageControl> activePages;

        //private memeber field of mainWindow
        private System.Windows.Window mainWindow;

        //private memeber field of pageContainer
        private Grid pageContainer;

        //private memeber field of chekVersionMode
        private ChekVersionMode chekVersionMode;

        #region [Constructors]
        /// <summary>
        /// Runs once, when the type is first used. WaitForStatus has no timeout, so construction
        /// blocks until the service reports Stopped. A failure here, for example insufficient
        /// rights to stop the service, is only logged, and construction goes on to the second
        /// block.
        /// </summary>
        private AppLoader()
        {
            try
            {
                if (DoesServiceExist("Pritatro IMPRES Fleet Management Device Service"))
                {
                    ServiceController DeviceService = new ServiceController("Pritatro IMPRES Fleet Management Device Service");
                    if (DeviceService.Status == ServiceControllerStatus.Running)
                    {
                        DeviceService.Stop();
                        DeviceService.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
            }
            catch (Exception ex) { PritatroIMPRESLogger.log.Error(ex.Message); }

            // Necessary to initialize
            try
            {
                // The page cache is created before device loading, so GetActiveView still has a
                // dictionary if Getdevices throws.
                activePages = new Dictionary<string, BasePageControl>();
                DeviceViewModel.InstanceDevViewModel.Getdevices();
            }
            catch (Exception ex) { PritatroIMPRESLogger.log.Error(ex.Message); }
        }

        private bool DoesServiceExist(string serviceName)
        {
            // Same ordinal, case-sensitive lookup over every installed service as the check in
            // App.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName));
        }


        #endregion [/Constructors]

        #region [Properties]

        /// <summary>
        /// Getting and Setting the Value for the Applcation Main window
        /// </summary>
        public System.Windows.Window MainWindow
        {
            get
            {
                return mainWindow;
            }
            set
            {
                mainWindow = value;
            }
        }

        /// <summary>
        /// Getting and Setting the ChekVersionMode
        /// </summary>
        public ChekVersionMode UserChekVersionMode
        {
            // This shares its field with GetCheckVersionMode, so a value set here is replaced
            // whenever UserData.xml is read successfully.
            get
            {
                return chekVersionMode;
            }
            set
            {
                chekVersionMode = value;
            }
        }

        #endregion [/Properties]

        #region [Public Functions]
        
        /// <summary>
        /// This method returns the current Instance of AppLoader
        /// </summary>
        /// <returns>returns the __Instance of AppLoader</returns>
        public static AppLoader GetAppLoader()
        {
            return _thisInstance;
        }

        /// <summary>
        /// Initialize all the required Application setting
        /// </summary>
        public void InitializeAppSetting()
        {
            try
            {
                // CheckForLatestVersion runs only in Auto mode. The firmware folder is created in
                // every mode, at a path relative to the current working directory rather than the
                // executable's folder.
                if (GetCheckVersionMode() == ChekVersionMode.Auto)
                    DeviceViewModel.InstanceDevViewModel.CheckForLatestVersion(null);

                // Create Firmware directory if it does not exists
                if (!Directory.Exists("FirmwareFiles"))
                    Directory.CreateDirectory("FirmwareFiles");
            }
            catch (Exception ex) { PritatroIMPRESLogger.log.Error(ex.Message); }
        }

        /// <summary>
        /// Gets the Needed Active View
        /// </summary>
        /// <param name="detailsView">Parameter defines the name of the needed View Object </param>
        public void GetActiveView(string detailsView)
        {
            try
            {
                BasePageControl activePage = null;
                // Pages are keyed by full type name, so each page type is created once and the
                // same object is shown on later calls. Type.GetType with an unqualified name
                // resolves only types in this assembly or the core library.
                if (activePages.ContainsKey(detailsView))
                    activePage = activePages[detailsView];
                else
                {
                    activePage = (BasePageControl)Activator.CreateInstance(Type.GetType(detailsView));
                    activePages.Add(detailsView, activePage);
                }
                // Where the dialog might be the child of another dialog, need to remove it from the visual tree first or it crashes the program
                RemoveElementFromItsParent(activePage);
                // A new toolbar and Grid are built on every call, while the page itself is reused
                // from the cache.
                UCToolBar uCToolBar = new UCToolBar();

                pageContainer = new Grid();
                RowDefinition toolbarRow = new RowDefinition();
                // Row 0 is fixed at 25 pixels; row 1 is the only star row, so its weight of 250
                // takes all remaining height. For example, a 600-pixel content area gives 25 and
                // 575.
                toolbarRow.Height = new System.Windows.GridLength(25, System.Windows.GridUnitType.Pixel);

                RowDefinition pageRow = new RowDefinition();
                pageRow.Height = new System.Windows.GridLength(250, System.Windows.GridUnitType.Star);

                pageContainer.RowDefinitions.Add(toolbarRow);
                pageContainer.RowDefinitions.Add(pageRow);

                Grid.SetRow(uCToolBar, 0);
                Grid.SetRow(activePage, 1);

                pageContainer.Children.Add(uCToolBar);
                pageContainer.Children.Add(activePage);

                // Replacing Content drops the Grid and toolbar from the previous call; Show runs
                // on every page switch.
                mainWindow.Content = pageContainer;
                mainWindow.Show();
                // The communication-module dialog opens on top of the newly shown page only when
                // the device model asks for it.
                if (DeviceModel.Instance().IsProgramCommModuleNeeded)
                    LaunchProgramG2i();
            }
            catch (Exception ex) { PritatroIMPRESLogger.log.Error(ex.Message); }

        }
        #endregion [/Public Functions]

        #region [Private Functions]

        /// <summary>
        /// A WPF element can have only one logical parent, and a cached page is still inside the
        /// previous call's Grid. Parents are tested as Panel, Decorator, ContentPresenter, then
        /// ContentControl; a parent of any other type leaves el attached.
        /// </summary>
        private void RemoveElementFromItsParent(System.Windows.FrameworkElement el)
        {
            try
            {
                if (el.Parent == null) return;
                var panel = el.Parent as Panel;
                if (panel != null)
                {
                    panel.Children.Remove(el);
                    return;
                }
                var decorator = el.Parent as Decorator;
                if (decorator != null)
                {
                    decorator.Child = null;
                    return;
                }
                var contentPresenter = el.Parent as ContentPresenter;
                if (contentPresenter != null)
                {
                    contentPresenter.Content = null;
                    return;
                }
                var contentControl = el.Parent as ContentControl;
                if (contentControl != null)
                {
                    contentControl.Content = null;
                }
            }
            catch (Exception ex) { PritatroIMPRESLogger.log.Error(ex.Message); }
        }

        /// <summary>
        /// Getting the CheckVersion mode from the UserData.xml
        /// </summary>
        private ChekVersionMode GetCheckVersionMode()
        {
            try
            {
                // Reads UserData.xml from the executable's base directory. If the file is missing
                // or malformed, the error is logged and the field's earlier value is returned,
                // which before any successful read is ChekVersionMode's default value.
                XmlSerializer deserializer = new XmlSerializer(typeof(UserData));
                UserData userData;
                using (TextReader reader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "UserData.xml"))
                {
                    userData = (UserData)deserializer.Deserialize(reader);
                }
                chekVersionMode = userData.ChekVersion;
            }
            catch (Exception ex) { PritatroIMPRESLogger.log.Error(ex.Message); }

            // Default Value
            return chekVersionMode;
        }
        #endregion

        #region Public Functions

        public void LaunchProgramG2i()
        {
            // Show is modeless, so GetActiveView does not wait for the dialog. Owning it to the
            // main window keeps it above that window and minimizes it along with it.
            ProgramCommModuleDialog programCommModuleDialog = new ProgramCommModuleDialog { Owner = AppLoader.GetAppLoader().MainWindow };
            programCommModuleDialog.Show();
        }
        #endregion
    }
}
