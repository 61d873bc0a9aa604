namespace Velneto.PM.WPF.Views.OutputXL
{
    using System;
    using System.Drawing;
    using Velneto.RetailPlatform.Gui.WinForm;
    using System.Windows.Forms.Integration;
    using Velneto.RetailPlatform.Logging;
    using System.Windows.Forms;
    using Velneto.RetailPlatform.Media;
    using Velneto.RetailPlatform.DestinationSupport;

    public partial class FormSelectPrintFinish2XL
    {
        /// <summary> 
        /// The container for Winforms-based components.
        /// </summary>
        private System.ComponentModel.Container components;
        private System.Windows.Forms.Integration.ElementHost elementHost1;
        private SelectPrintFinishContainer selectPrintFinishContainer1;
        private TransparentLabel instructionsLabel;
        private TransparentLabel productsHeaderLbl;
        private TransparentLabel finishesHeaderLbl;
        private TransparentLabel noFinishInstructionsLabel;
        private System.Windows.Forms.Integration.ElementHost elementHost2;
        private ProductListContainer productListContainer1;
        private TransparentLabel forceFinishWarningLbl;
        /// <summary> 
        /// Required method for the designer support. Do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.instructionsLabel = new Velneto.RetailPlatform.Gui.WinForm.TransparentLabel();
            this.productsHeaderLbl = new Velneto.RetailPlatform.Gui.WinForm.TransparentLabel();
            this.finishesHeaderLbl = new Velneto.RetailPlatform.Gui.WinForm.TransparentLabel();
            this.noFinishInstructionsLabel = new Velneto.RetailPlatform.Gui.WinForm.TransparentLabel();
            this.elementHost2 = new System.Windows.Forms.Integration.ElementHost();
            this.productListContainer1 = new Velneto.PM.WPF.Views.OutputXL.ProductListContainer();
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            this.selectPrintFinishContainer1 = new Velneto.PM.WPF.Views.OutputXL.SelectPrintFinishContainer();
            this.forceFinishWarningLbl = new Velneto.RetailPlatform.Gui.WinForm.TransparentLabel();
            this.SuspendLayout();
            // 
            // instructionsLabel
            // 
            this.instructionsLabel.DatabaseKey = "FormSelectPrintFinish2XL.Instructions";
            this.instructionsLabel.Font = new System.Drawing.Font("Arial", 10F);
            this.instructionsLabel.FontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.instructionsLabel.ForeColor = System.Drawing.Color.White;
            this.instructionsLabel.IdentifierForControl = null;
            this.instructionsLabel.Location = new System.Drawing.Point(90, 120);
            this.instructionsLabel.Margin = new System.Windows.Forms.Padding(0);
            this.instructionsLabel.Name = "instructionsLabel";
            this.instructionsLabel.Size = new System.Drawing.Size(1250, 40);
            this.instructionsLabel.StaticContentControl = true;
            this.instructionsLabel.TabIndex = 9;
            this.instructionsLabel.Text = "transparentLabel1";
            this.instructionsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.instructionsLabel.TextAlignLocked = true;
            this.instructionsLabel.TextColorKey = null;
            this.instructionsLabel.TextDatabaseKey = "FormSelectPrintFinish2XL.Instructions";
            this.instructionsLabel.TextFontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.instructionsLabel.TextMargin = 0;
            this.instructionsLabel.TextOpacity = 255;
            this.instructionsLabel.TextTrimming = System.Drawing.StringTrimming.Word;
            this.instructionsLabel.TextUseParentText = true;
            this.instructionsLabel.Trimming = System.Drawing.StringTrimming.Word;
            // 
            // productsHeaderLbl
            // 
            this.productsHeaderLbl.DatabaseKey = "Pricing.Product";
            this.productsHeaderLbl.Font = new System.Drawing.Font("Arial", 10F);
            this.productsHeaderLbl.FontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.productsHeaderLbl.ForeColor = System.Drawing.Color.White;
            this.productsHeaderLbl.IdentifierForControl = null;
            this.productsHeaderLbl.Location = new System.Drawing.Point(90, 170);
            this.productsHeaderLbl.Margin = new System.Windows.Forms.Padding(0);
            this.productsHeaderLbl.Name = "productsHeaderLbl";
            this.productsHeaderLbl.Size = new System.Drawing.Size(460, 40);
            this.productsHeaderLbl.StaticContentControl = true;
            this.productsHeaderLbl.TabIndex = 10;
            this.productsHeaderLbl.Text = "productsHeaderLbl";
            this.productsHeaderLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.productsHeaderLbl.TextAlignLocked = true;
            this.productsHeaderLbl.TextColorKey = "Dialog.ButtonText";
            this.productsHeaderLbl.TextDatabaseKey = "Pricing.Product";
            this.productsHeaderLbl.TextFontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.productsHeaderLbl.TextMargin = 0;
            this.productsHeaderLbl.TextOpacity = 255;
            this.productsHeaderLbl.TextTrimming = System.Drawing.StringTrimming.Word;
            this.productsHeaderLbl.TextUseParentText = true;
            this.productsHeaderLbl.Trimming = System.Drawing.StringTrimming.Word;
            // 
            // finishesHeaderLbl
            // 
            this.finishesHeaderLbl.DatabaseKey = "FormSelectPrintFinish2XL.PrintFinish";
            this.finishesHeaderLbl.Font = new System.Drawing.Font("Arial", 10F);
            this.finishesHeaderLbl.FontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.finishesHeaderLbl.ForeColor = System.Drawing.Color.White;
            this.finishesHeaderLbl.IdentifierForControl = null;
            this.finishesHeaderLbl.Location = new System.Drawing.Point(610, 170);
            this.finishesHeaderLbl.Margin = new System.Windows.Forms.Padding(0);
            this.finishesHeaderLbl.Name = "finishesHeaderLbl";
            this.finishesHeaderLbl.Size = new System.Drawing.Size(660, 40);
            this.finishesHeaderLbl.StaticContentControl = true;
            this.finishesHeaderLbl.TabIndex = 11;
            this.finishesHeaderLbl.Text = "finishesHeaderLbl";
            this.finishesHeaderLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.finishesHeaderLbl.TextAlignLocked = true;
            this.finishesHeaderLbl.TextColorKey = "Dialog.ButtonText";
            this.finishesHeaderLbl.TextDatabaseKey = "FormSelectPrintFinish2XL.PrintFinish";
            this.finishesHeaderLbl.TextFontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.finishesHeaderLbl.TextMargin = 0;
            this.finishesHeaderLbl.TextOpacity = 255;
            this.finishesHeaderLbl.TextTrimming = System.Drawing.StringTrimming.Word;
            this.finishesHeaderLbl.TextUseParentText = true;
            this.finishesHeaderLbl.Trimming = System.Drawing.StringTrimming.Word;
            // 
            // noFinishInstructionsLabel
            // 
            this.noFinishInstructionsLabel.DatabaseKey = "FormSelectPrintFinish2XL.ProductsNoFinishSelection";
            this.noFinishInstructionsLabel.Font = new System.Drawing.Font("Arial", 10F);
            this.noFinishInstructionsLabel.FontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.noFinishInstructionsLabel.ForeColor = System.Drawing.Color.White;
            this.noFinishInstructionsLabel.IdentifierForControl = null;
            this.noFinishInstructionsLabel.Location = new System.Drawing.Point(90, 670);
            this.noFinishInstructionsLabel.Margin = new System.Windows.Forms.Padding(0);
            this.noFinishInstructionsLabel.Name = "noFinishInstructionsLabel";
            this.noFinishInstructionsLabel.Size = new System.Drawing.Size(1250, 40);
            this.noFinishInstructionsLabel.StaticContentControl = true;
            this.noFinishInstructionsLabel.TabIndex = 12;
            this.noFinishInstructionsLabel.Text = "transparentLabel1";
            this.noFinishInstructionsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.noFinishInstructionsLabel.TextAlignLocked = true;
            this.noFinishInstructionsLabel.TextColorKey = null;
            this.noFinishInstructionsLabel.TextDatabaseKey = "FormSelectPrintFinish2XL.ProductsNoFinishSelection";
            this.noFinishInstructionsLabel.TextFontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.noFinishInstructionsLabel.TextMargin = 0;
            this.noFinishInstructionsLabel.TextOpacity = 255;
            this.noFinishInstructionsLabel.TextTrimming = System.Drawing.StringTrimming.Word;
            this.noFinishInstructionsLabel.TextUseParentText = true;
            this.noFinishInstructionsLabel.Trimming = System.Drawing.StringTrimming.Word;
            // 
            // elementHost2
            // 
            this.elementHost2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.elementHost2.Location = new System.Drawing.Point(80, 720);
            this.elementHost2.Margin = new System.Windows.Forms.Padding(0);
            this.elementHost2.Name = "elementHost2";
            this.elementHost2.Size = new System.Drawing.Size(1250, 304);
            this.elementHost2.TabIndex = 14;
            this.elementHost2.Text = "elementHost2";
            this.elementHost2.Child = this.productListContainer1;
            // 
            // elementHost1
            // 
            this.elementHost1.Location = new System.Drawing.Point(80, 220);
            this.elementHost1.Margin = new System.Windows.Forms.Padding(0);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(1250, 425);
            this.elementHost1.TabIndex = 8;
            this.elementHost1.Text = "elementHost1";
            this.elementHost1.Child = this.selectPrintFinishContainer1;
            // 
            // forceFinishWarningLbl
            // 
            this.forceFinishWarningLbl.DatabaseKey = "FormSelectPrintFinish2XL.ForceFinishWarning";
            this.forceFinishWarningLbl.Font = new System.Drawing.Font("Arial", 10F);
            this.forceFinishWarningLbl.FontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.forceFinishWarningLbl.ForeColor = System.Drawing.Color.White;
            this.forceFinishWarningLbl.IdentifierForControl = null;
            this.forceFinishWarningLbl.Location = new System.Drawing.Point(1343, 220);
            this.forceFinishWarningLbl.Margin = new System.Windows.Forms.Padding(0);
            this.forceFinishWarningLbl.Name = "forceFinishWarningLbl";
            this.forceFinishWarningLbl.Size = new System.Drawing.Size(362, 201);
            this.forceFinishWarningLbl.StaticContentControl = true;
            this.forceFinishWarningLbl.TabIndex = 15;
            this.forceFinishWarningLbl.Text = "transparentLabel1";
            this.forceFinishWarningLbl.TextAlignLocked = true;
            this.forceFinishWarningLbl.TextColorKey = "Dialog.ButtonText";
            this.forceFinishWarningLbl.TextDatabaseKey = "FormSelectPrintFinish2XL.ForceFinishWarning";
            this.forceFinishWarningLbl.TextFontCategory = Velneto.RetailPlatform.Media.TextCategory.Footer;
            this.forceFinishWarningLbl.TextMargin = 0;
            this.forceFinishWarningLbl.TextOpacity = 255;
            this.forceFinishWarningLbl.TextTrimming = System.Drawing.StringTrimming.Word;
            this.forceFinishWarningLbl.TextUseParentText = true;
            this.forceFinishWarningLbl.Trimming = System.Drawing.StringTrimming.Word;
            // 
            // FormSelectPrintFinish2XL
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1920, 1080);
            this.Controls.Add(this.forceFinishWarningLbl);
            this.Controls.Add(this.elementHost2);
            this.Controls.Add(this.noFinishInstructionsLabel);
            this.Controls.Add(this.finishesHeaderLbl);
            this.Controls.Add(this.productsHeaderLbl);
            this.Controls.Add(this.instructionsLabel);
            this.Controls.Add(this.elementHost1);
            this.MessageTextKey = "FormSelectPrintFinish.Message";
            this.Name = "FormSelectPrintFinish2XL";
            this.ShowInTaskbar = false;
            this.Text = "FormSelectPrintFinish";
            this.Controls.SetChildIndex(this.elementHost1, 0);
            this.Controls.SetChildIndex(this.instructionsLabel, 0);
            this.Controls.SetChildIndex(this.productsHeaderLbl, 0);
            this.Controls.SetChildIndex(this.finishesHeaderLbl, 0);
            this.Controls.SetChildIndex(this.noFinishInstructionsLabel, 0);
            this.Controls.SetChildIndex(this.elementHost2, 0);
            this.Controls.SetChildIndex(this.forceFinishWarningLbl, 0);
            this.ResumeLayout(false);
        }
        #region element host
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                DisposeElementHostControls();
            }

            base.Dispose(disposing);
        }

        private void DisposeElementHostControls()
        {
            try
            {
                if (elementHost1 != null)
                {
                    System.Windows.FrameworkElement frElement = elementHost1.Child as System.Windows.FrameworkElement;
                    if (frElement != null)
                    {
                        System.Windows.SizeChangedEventHandler handler = (System.Windows.SizeChangedEventHandler)Delegate.CreateDelegate(typeof(System.Windows.SizeChangedEventHandler), elementHost1, "childFrameworkElement_SizeChanged");
                        frElement.SizeChanged -= handler;
                    }

                    elementHost1.Child = null;
                    elementHost1.Dispose();
                    elementHost1.Parent = null;
                    elementHost1 = null;
                }

                if (elementHost2 != null)
                {
                    System.Windows.FrameworkElement frElement = elementHost2.Child as System.Windows.FrameworkElement;
                    if (frElement != null)
                    {
                        System.Windows.SizeChangedEventHandler handler = (System.Windows.SizeChangedEventHandler)Delegate.CreateDelegate(typeof(System.Windows.SizeChangedEventHandler), elementHost2, "childFrameworkElement_SizeChanged");
                        frElement.SizeChanged -= handler;
                    }

                    elementHost2.Child = null;
                    elementHost2.Dispose();
                    elementHost2.Parent = null;
                    elementHost2 = null;
                }

                selectPrintFinishContainer1 = null;
                productListContainer1 = null;
            }
            catch (Exception ex)
            {
                _logger.LogErr("Error disposing ElementHost and associated controls: " + ex.Message);
            }
        }
        #endregion
    }
}
