// Stand-in for the types of the TWAIN interface library (TwainLib) that the scan service uses.
// This machine has no TWAIN device; Twain.cs beside this file stands in for the device itself.
using System.Collections.Generic;

namespace TwainLib
{
    /// <summary>
    /// What a window message meant to the open source. Not: the message is not the source's.
    /// </summary>
    public enum TwainCommand
    {
        Not,
        CloseRequest,
        CloseOk,
        DeviceEvent,
        TransferReady
    }

    /// <summary>
    /// A TWAIN return code.
    /// </summary>
    public enum TwRC
    {
        Success,
        Failure,
        Cancel
    }

    public enum PaperSize
    {
        Letter,
        Legal,
        A4
    }

    public enum PaperSource
    {
        Flatbed,
        FeederSimplex,
        FeederDuplex
    }

    public enum ImageType
    {
        Color,
        Grayscale,
        Monochrome
    }

    /// <summary>
    /// The identity of a TWAIN source.
    /// </summary>
    public class TwIdentity
    {
        public string ProductName;
        public string Manufacturer;
        public int ProtocolMajor;
        public int ProtocolMinor;
    }

    /// <summary>
    /// The sources found, in a fixed order. An index outside the list gives a source that
    /// Twain.Open refuses.
    /// </summary>
    public class TwSources : List<TwIdentity>
    {
        public new TwIdentity this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                    return new TwIdentity();
                return base[index];
            }
        }
    }
}
