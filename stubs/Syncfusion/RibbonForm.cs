// Stand-in for the Syncfusion ribbon library (not served): the ribbon form base class only;
// the ribbon itself is built from standard WinForms controls.
namespace Syncfusion.Windows.Forms.Tools
{
    public class RibbonForm : System.Windows.Forms.Form
    {
    }
}
