// Stand-in for the SolidFramework SDK (not served): PDF/A levels and overwrite modes.
namespace SolidFramework.Plumbing
{
    public enum ValidationMode { None, Pdf1_b, Pdf1_a, Pdf2_b, Pdf2_a, Pdf2_u, Pdf3_b, Pdf3_a, Pdf3_u }

    public enum OverwriteMode { Overwrite, AlwaysOverwrite }
}
