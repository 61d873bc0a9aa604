// Stand-ins for the kiosk application's screen framework, the host of its screens (a host program):
// the base form, the view contracts and the models and controls a screen is built from. They carry
// only what the screens use, so that a screen builds; none of them shows anything by itself.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Input;
using Velneto.RetailPlatform.Media;

namespace Microsoft.ApplicationBlocks.UIProcess
{
    /// <summary>
    /// What the application tells a view it creates.
    /// </summary>
    public class ViewSettings
    {
        public string Name { get; set; }
    }
}

namespace Velneto.PM.GUIComponents
{
    /// <summary>
    /// Whether the application shows a screen or goes past it.
    /// </summary>
    public enum ViewChange
    {
        Show,
        Skip
    }

    /// <summary>
    /// Called by the application when the screen has become the active one.
    /// </summary>
    public interface IKioskViewTransition
    {
        void KioskViewActivated();
    }

    /// <summary>
    /// The screen's action button, as the application shows it.
    /// </summary>
    public interface IKioskActionSettings
    {
        bool ActionVisible { get; }
        string ActionGraphicKey { get; }
        string ActionTextKey { get; }
    }
}

namespace Velneto.RetailPlatform.Media
{
    /// <summary>
    /// The kind of text a label shows, which picks its font.
    /// </summary>
    public enum TextCategory
    {
        Body,
        Footer
    }
}

namespace Velneto.RetailPlatform.Gui.WinForm
{
    using Microsoft.ApplicationBlocks.UIProcess;
    using Velneto.PM.GUIComponents;

    /// <summary>
    /// The base of the application's screens: a form with the controller the application hands it.
    /// </summary>
    public class KioskFormBaseXL : Form
    {
        public KioskFormBaseXL()
        {
        }

        public KioskFormBaseXL(ViewSettings viewSettings)
        {
            ViewSettings = viewSettings;
        }

        [Browsable(false)]
        public ViewSettings ViewSettings { get; private set; }

        /// <summary>
        /// The screen's controller, set by the application before the screen is shown.
        /// </summary>
        [Browsable(false)]
        public object Controller { get; set; }

        /// <summary>
        /// True while the screen is loading what it shows.
        /// </summary>
        [Browsable(false)]
        public bool ViewBusy { get; set; }

        /// <summary>
        /// The key of the screen's message text.
        /// </summary>
        public string MessageTextKey { get; set; }

        /// <summary>
        /// Whether the application shows the back button.
        /// </summary>
        public virtual bool PreviousVisible
        {
            get { return true; }
        }

        /// <summary>
        /// Asked by the application before the screen is shown.
        /// </summary>
        public virtual ViewChange InitializeKioskFormView()
        {
            return ViewChange.Show;
        }
    }

    /// <summary>
    /// A label whose text and font the application looks up by key.
    /// </summary>
    public class TransparentLabel : Label
    {
        public string DatabaseKey { get; set; }
        public TextCategory FontCategory { get; set; }
        public object IdentifierForControl { get; set; }
        public bool StaticContentControl { get; set; }
        public bool TextAlignLocked { get; set; }
        public string TextColorKey { get; set; }
        public string TextDatabaseKey { get; set; }
        public TextCategory TextFontCategory { get; set; }
        public int TextMargin { get; set; }
        public int TextOpacity { get; set; }
        public StringTrimming TextTrimming { get; set; }
        public bool TextUseParentText { get; set; }
        public StringTrimming Trimming { get; set; }
    }
}

namespace Velneto.PM.WPF.CommonXL
{
    /// <summary>
    /// A command that runs a delegate with the command's parameter.
    /// </summary>
    public class NoReferenceDelegateCommand : ICommand
    {
        private readonly Action<object> _execute;

        public NoReferenceDelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}

namespace Velneto.PM.MIKEObjects
{
    /// <summary>
    /// A product of the order and the print finish chosen for it.
    /// </summary>
    public class ProductAndSurfacesModel
    {
        public string ProductName { get; set; }
        public string Surface { get; set; }
    }
}
