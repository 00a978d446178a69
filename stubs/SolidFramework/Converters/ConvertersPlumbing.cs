// Stand-in for the SolidFramework SDK (not served): the converter options, statuses and small value types.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SolidFramework.Converters.Plumbing
{
    public enum ConversionStatus { Success, WithWarnings, InternalError, OcrError, PasswordProtected, NotFound, UnsupportedFile }
    public enum OcrType { Searchable, Graphical, HiddenText, ScannedText }
    public enum ReconstructionMode { Flowing, Layout, FormatText, Text }
    public enum WordDocumentType { Rtf }
    public enum TextRecovery { Never, Automatic, Always }
    public enum TextRecoveryNSE { Automatic, Always, Never }
    public enum TextRecoveryEngine { Default }
    public enum ImageConversionType { RenderPage, ExtractImages }
    public enum ImageDocumentType { Tiff }
    public enum LineTerminator { Windows, Unix }
    public enum DelimiterOptions { Auto }
    public enum HtmlNavigation { Scroll }
    public enum HtmlImages { Png }
    public enum HeaderAndFooterMode { Remove }
    public enum MarkupAnnotConversionType { None, Native }

    /// <summary>A marked rectangle on a 1-based page, in PDF points from the page's bottom left.</summary>
    public class SelectedArea
    {
        public SelectedArea(int page, int left, int bottom, int width, int height)
        {
            Page = page;
            Location = new Point(left, bottom);
            Width = width;
            Height = height;
        }

        public int Page { get; set; }
        public Point Location { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class SelectedAreas : List<SelectedArea>
    {
    }

    public class TextWatermark
    {
        public float Angle { get; set; }
        public Color Color { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
        public bool Stroke { get; set; }
        public float LineWeight { get; set; }
        public bool SerifFont { get; set; }
        public bool Background { get; set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int position, int maximum)
        {
            Position = position;
            Maximum = maximum;
        }

        public int Position { get; private set; }
        public int Maximum { get; private set; }
    }

    /// <summary>The outcome of converting one source file.</summary>
    public class ConversionResult
    {
        public ConversionResult(string sourcePath, string outputPath, ConversionStatus status)
        {
            SourcePath = sourcePath;
            OutputPath = outputPath;
            Status = status;
        }

        public string SourcePath { get; private set; }
        public string OutputPath { get; private set; }
        public ConversionStatus Status { get; private set; }
    }

    /// <summary>What a PDF/A conversion found in its last source.</summary>
    public class PdfAReport
    {
        public bool MissingStructTreeRoot { get; internal set; }
        public SolidFramework.Plumbing.ValidationMode ClaimedValidationMode { get; internal set; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string path, string message)
        {
            Path = path;
            Message = message;
        }

        public string Path { get; private set; }
        public string Message { get; private set; }
    }
}
