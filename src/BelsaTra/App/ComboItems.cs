/*
 * Wrappers that let combo boxes hold a raw value while displaying a readable name, since the combo
 * box shows each item's ToString.
 */
using System;
using System.Globalization;
using SolidFramework.Plumbing;

namespace BelsaTra.App
{
    /// <summary>An OCR language in a combo box.</summary>
    public class OcrComboItem
    {
        public OcrComboItem(string code)
        {
            Code = code;
        }

        public string Code { get; private set; }

        public override string ToString()
        {
            try
            {
                // Codes that are not a known culture throw ArgumentException, and the raw code is
                // shown instead.
                return CultureInfo.GetCultureInfo(Code).DisplayName;
            }
            catch (ArgumentException)
            {
                return Code;
            }
        }
    }

    /// <summary>A PDF/A level in a combo box.</summary>
    public class PdfAComplianceComboItem
    {
        public PdfAComplianceComboItem(ValidationMode mode)
        {
            Mode = mode;
        }

        public ValidationMode Mode { get; private set; }

        public override string ToString()
        {
            return Utilities.ValidationModeToString(Mode);
        }
    }
}
