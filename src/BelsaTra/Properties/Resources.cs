using System.Drawing;

namespace BelsaTra.Program.Properties
{
    /// <summary>The main window's texts (English) and images. A translation replaces this class's values.</summary>
    public static class Resources
    {
        private static Bitmap optionsFeatureImage;

        /// <summary>Holds exactly one "PDF ..." entry: SaveFileAs derives the PDF/A entries from it.</summary>
        public static string ImportFileFilter { get { return "PDF Files (*.pdf)|*.pdf"; } }
        public static string ImportImageFilter { get { return "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"; } }
        public static string FailedToSaveAs { get { return "{0} was saved, but it could not be made {1}."; } }
        public static string TaggedByUs { get { return "{0} had no structure tags of its own, so {1} tagged it to meet {2}."; } }
        public static string FailedToRevalidateAs { get { return "{0} does not meet {1}; its PDF/A claim has been removed."; } }
        public static string PdfAConversionFailureErrorProtected { get { return "{0} is protected by an owner password and cannot be converted to {1}."; } }
        public static string Cmn_Label_OwnerPasswordColon { get { return "Owner password:"; } }
        public static string SaveChangesQuestion { get { return "Do you want to save the changes to {0}?"; } }

        /// <summary>The options dialog's feature picture: missing art, a blank placeholder.</summary>
        public static Bitmap options_feature_image
        {
            get
            {
                if (optionsFeatureImage == null)
                {
                    optionsFeatureImage = new Bitmap(64, 64);
                }
                return optionsFeatureImage;
            }
        }
    }
}
