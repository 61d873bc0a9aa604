/*
 * Runs a kiosk screen for picking a print finish per product, backed by two WPF containers hosted
 * in the form. On activation the controller is told the form is being entered, then the finish
 * picker is bound to it and the force-finish warning and the list of products without finish
 * choices are shown or hidden from its state. The controller also decides whether the form appears
 * and whether going back is offered.
 */
namespace Velneto.PM.WPF.Views.OutputXL
{
    using System;
    using Microsoft.ApplicationBlocks.UIProcess;
    using Velneto.PM.GUIComponents;
    using Velneto.RetailPlatform.Gui.WinForm;
    using System.Collections.ObjectModel;
    using Velneto.PM.MIKEObjects;
    using Velneto.PM.Common.Session;
    using Velneto.RetailPlatform.Media;
    using Velneto.RetailPlatform.Logging;
    using Velneto.PM.WPF.CommonXL;

    /// <summary>
    /// Summary description for FormSelectPrintFinish.
    /// </summary>
    public partial class FormSelectPrintFinish2XL : KioskFormBaseXL, IKioskViewTransition, IKioskActionSettings
    {
        public interface IController
        {
            void EnteringForm();
            ViewChange ShouldShowForm();
            ObservableCollection<ProductAndSurfacesModel> ProductsAndSurfacesCollection { get; set; }
            ObservableCollection<String> ProductsWithoutSurfacesCollection { get; set; }
            NoReferenceDelegateCommand PrintSurfaceSelected { get; set; }
            bool IsWebApp { get; }
            bool ShouldShowForceSurfaceWarning();
        }

        /// <summary>
        /// Also used by the designer part's element host disposal to log failures, so it must exist
        /// before Dispose can run.
        /// </summary>
        private LoggingHelper _logger;

        /// <summary>
        /// The as-cast yields null when the controller does not implement IController, so every
        /// member access below would then throw.
        /// </summary>
        private IController MyController { get { return Controller as IController; } }

        #region element host
        public FormSelectPrintFinish2XL(ViewSettings viewSettings)
            : base(viewSettings)
        {
            InitializeComponent();
            _logger = new LoggingHelper("FormSelectPrintFinish2XL");
        }

        #endregion

        public void KioskViewActivated()
        {
            this.ViewBusy = true;

            // Called before the warning flag and the collections are read, so those reads see
            // state after entering.
            MyController.EnteringForm();
            this.forceFinishWarningLbl.Visible = MyController.ShouldShowForceSurfaceWarning();

            selectPrintFinishContainer1.DataContext = MyController;
            // With zero such products the lower host and its label are hidden and that container
            // gets no DataContext.
            if (this.MyController.ProductsWithoutSurfacesCollection.Count > 0)
            {
                productListContainer1.DataContext = this.MyController;
                this.elementHost2.Visible = true;
                this.noFinishInstructionsLabel.Visible = true;
            }
            else
            {
                this.elementHost2.Visible = false;
                this.noFinishInstructionsLabel.Visible = false;
            }
            this.ViewBusy = false;

        }

        public override bool PreviousVisible
        {
            // Back navigation is hidden in the web app.
            get { return !this.MyController.IsWebApp; }
        }

        public override ViewChange InitializeKioskFormView()
        {
            return this.MyController.ShouldShowForm();
        }

        /// <summary>
        /// Determines whether or not to show the action button.
        /// </summary>
        public bool ActionVisible { get { return (true); } }

        /// <summary>
        /// Returns the graphic key for the button.
        /// </summary>
        public string ActionGraphicKey { get { return "Navigate.Action.Done"; } }

        /// <summary>
        /// Returns the string key for the button text.
        /// </summary>
        public string ActionTextKey { get { return ("Common.Continue"); } }

    }
}
