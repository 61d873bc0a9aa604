namespace Velneto.PM.WPF.Views.OutputXL
{
    /// <summary>
    /// Lists the controller's ProductsWithoutSurfacesCollection.
    /// </summary>
    public partial class ProductListContainer
    {
        public ProductListContainer()
        {
            InitializeComponent();
        }
    }
}
