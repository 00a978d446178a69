using BelsaTra.App;
using BelsaTra.App.Options;
using SolidFramework.Converters;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Interop;
using SolidFramework.Pdf;
using SolidFramework.Pdf.Transformers;
using SolidFramework.Plumbing;

namespace BelsaTra.Program
{
    /// <summary>
    /// Runs one step of the post-processing of a PDF for MainForm: the stored options, a PDF/A conversion or
    /// a transformer, reporting to MainForm's progress and warning handlers.
    /// </summary>
    public class SolidProcess
    {
        private readonly MainForm owner;
        private readonly PdfToPdfAConverter converter;
        private readonly Transformer transformer;

        public SolidProcess(MainForm owner)
        {
            this.owner = owner;
        }

        public SolidProcess(PdfToPdfAConverter converter, MainForm owner)
            : this(owner)
        {
            this.converter = converter;
        }

        public SolidProcess(OcrTransformer transformer, MainForm owner)
            : this(owner)
        {
            this.transformer = transformer;
        }

        public SolidProcess(TextWatermarkTransformer transformer, MainForm owner)
            : this(owner)
        {
            this.transformer = transformer;
        }

        /// <summary>The result of the last Transform.</summary>
        public TransformationResult TransformationResult { get; private set; }

        /// <summary>Writes the creator, the document properties and the encryption the options ask for into the PDF at path.</summary>
        public void ApplyOptions(string path, OptionSettings settings, string creator)
        {
            using (PdfDocument document = new PdfDocument(path))
            {
                document.Open();
                document.Creator = creator;
                if (!settings.IncludeDocumentProperties)
                {
                    document.Title = string.Empty;
                    document.Author = string.Empty;
                    document.Subject = string.Empty;
                    document.Keywords = string.Empty;
                }
                if (settings.SecurityEncryptionAlgorithm != EncryptionAlgorithm.None)
                {
                    document.Encrypt(settings.SecurityEncryptionAlgorithm, Security.GetUnsecuredString(settings.DocumentPassword),
                        Security.GetUnsecuredString(settings.PermissionsPassword));
                }
                document.SaveAs(path, OverwriteMode.Overwrite);
            }
        }

        /// <summary>Runs the PDF/A converter onto path.</summary>
        public void ConvertTo(string path, bool overwrite)
        {
            converter.Progress += owner.PdfAProgressHandler;
            converter.Warning += owner.PdfAWarningHandler;
            try
            {
                converter.ConvertTo(path, overwrite);
            }
            finally
            {
                converter.Progress -= owner.PdfAProgressHandler;
                converter.Warning -= owner.PdfAWarningHandler;
            }
        }

        /// <summary>Runs the transformer on the open document (the caller saves it), reporting its progress and a failure.</summary>
        public void Transform(PdfDocument document)
        {
            owner.ConverterProgressHandler(transformer, new ProgressEventArgs(0, 1));
            TransformationResult = transformer.Transform(document);
            if (TransformationResult.Status != NativeError.SUCCESS)
            {
                owner.ConverterWarningHandler(transformer, new WarningEventArgs(null, transformer.GetType().Name + " failed."));
            }
            owner.ConverterProgressHandler(transformer, new ProgressEventArgs(1, 1));
        }
    }
}
