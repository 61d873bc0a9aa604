namespace Velneto.PM.WPF.Views.OutputXL
{
    /// <summary>
    /// Lists the controller's ProductsAndSurfacesCollection, with a button per entry bound to its
    /// PrintSurfaceSelected command, the entry as the parameter.
    /// </summary>
    public partial class SelectPrintFinishContainer
    {
        public SelectPrintFinishContainer()
        {
            InitializeComponent();
        }
    }
}
