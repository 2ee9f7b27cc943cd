// Stand-in for the CD ripping component: the enums and event arguments that the program names.
using System;

namespace CSAudioCDRipper
{
    public enum Format { MP3, FLAC, AAC, M4A }

    public enum Samplerate { Rate8000, Rate11025, Rate22050, Rate44100, Rate48000 }

    public enum Bitrate { br8, br16, br24, br32, br48, br56, br64, br80, br96, br112, br128, br144, br160, br176, br192, br224, br256, br320 }

    public enum Bits { b32 }

    public enum Channels { Stereo }

    public enum OperationState { Idle, Ripping }

    public class PercentArgs : EventArgs
    {
        public int Number { get; set; }
    }

    public class MessageArgs : EventArgs
    {
        public int Number { get; set; }

        public string String { get; set; }
    }
}

namespace Options.Core
{
    public class SourceTrack
    {
        /// <summary>Zero-based track number on the disc.</summary>
        public int Track { get; }

        public SourceTrack(int track)
        {
            Track = track;
        }
    }
}

namespace CSID3TagsLib
{
    public enum ImageType { CoverFront = (int)TagLib.PictureType.FrontCover }
}
