  /*
   * MainForm gives other code read-only access to its PDF viewer and thumbnails controls and holds
   * two thumbnail settings. PreInitialize calls PushUIUpdate first, then creates the capabilities
   * object. It then imports a license built from that object, creates the MRU manager, and gives
   * each surrogate button a fixed name and its own click handler.
   */
  using System;
  
  using System.Security.Cryptography;
  using System.Windows.Forms;
  using Microsoft.Win32;
  using BelsaTra.App;
  using SolidFramework.Forms;
  using Syncfusion.Windows.Forms.Tools;
  


namespace BelsaTra.Program
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public partial class MainForm : Syncfusion.Windows.Forms.Tools.RibbonForm
	{
		
		public SolidFramework.Forms.PdfViewer PdfViewer { get { return pdfViewer1; } }
		
		public SolidFramework.Forms.Thumbnails ThumbnailsView { get { return thumbnailsView; } }
		
		public bool ThumbnailsOnly { get; set; }
        public int ThumbnailSize { get; set; }
		
		
		/// <summary>
		/// The capabilities object must exist before the license import, because every argument to
		/// Import is taken from it.
		/// </summary>
		void PreInitialize()
		{
			PushUIUpdate();
			capabilities = new Capabilities();
			// NOTE: external resource, activation code
			SolidApplication SA = capabilities.SolidApplication;
            // The application value's text is passed as the first argument, and its lowercased
            // form builds the second argument.
            SolidFramework.License.Import(SA.ToString(), SA.ToString().ToLower() + "@vendor.example", "Sample Vendor", capabilities.GetLorumIpsum());
                       
			mruManager=new BelsaTra.App.MRUManager();
			
			// Each of the five surrogate buttons is paired with a distinct name and handler.
			surrogateHelpButton.Name = "ButtonHelp";
			surrogateHelpButton.Click += new System.EventHandler(surrogateHelpButton_Click);
			
			surrogateConvertOptionsLauncherButton.Name = "ButtonConvertOptionsLauncher";
			surrogateConvertOptionsLauncherButton.Click += new System.EventHandler(surrogateConvertOptionsLauncherButton_Click);
			
			surrogateConvertToWordOptionsLauncherButton.Name = "ButtonConvertToWordOptionsLauncher";
			surrogateConvertToWordOptionsLauncherButton.Click += new System.EventHandler(surrogateConvertToWordOptionsLauncherButton_Click);
			
			surrogateScanToPDFOptionsLauncherButton.Name = "ButtonScanToPDFOptionsLauncher";
			surrogateScanToPDFOptionsLauncherButton.Click += new System.EventHandler(surrogateScanToPDFOptionsLauncherButton_Click);
			
			surrogateScanToWordOptionsLauncherButton.Name = "ButtonScanToWordOptionsLauncher";
			surrogateScanToWordOptionsLauncherButton.Click += new System.EventHandler(surrogateScanToWordOptionsLauncherButton_Click);
			}
	}
}
