/*
 * Holds the settings ParseArgs derives from the command line, plus the drive list that
 * RipperMain.Init fills from the library; RipperMain reads it throughout. The list properties have
 * private setters and are created empty in the constructor, so callers add to them and never see
 * null. The format, sample rate and bitrate defaults are set by ParseArgs, not here.
 */
using System.Collections.Generic;
using System.IO;
using CSAudioCDRipper;

namespace SimplestCDRipper
{
    public class RipperConfig
    {
        /// <summary>
        /// Empty until Init replaces it with the device names the library reports.
        /// </summary>
        public List<string> Drives { get; set; }

        public string TargetDrive { get; set; }

        public DirectoryInfo DestinationDir { get; set; }

        public bool AllowCreateDirectory { get; set; }

        public bool TestRippingPlan { get; set; }

        public Format FileFormat { get; set; }

        public Samplerate SampleRate { get; set; }

        public Bitrate Bitrate { get; set; }

        public string AlbumName { get; set; }

        public string AlbumArtPath { get; set; }

        /// <summary>
        /// 1-based track numbers; their order is the ripping order.
        /// </summary>
        public List<int> Tracks { get; private set; }

        public List<string> Artists { get; private set; }

        public List<string> Titles { get; private set; }

        public List<string> FileNames { get; private set; }

        public List<string> Genres { get; private set; }

        public List<int> Years { get; private set; }

        public List<string> Copyrights { get; private set; }

        public List<string> Comments { get; private set; }


        public RipperConfig()
        {
            this.Drives = new List<string>();
            this.Tracks = new List<int>();
            this.Artists = new List<string>();
            this.Titles = new List<string>();
            this.FileNames = new List<string>();
            this.Genres = new List<string>();
            this.Years = new List<int>();
            this.Copyrights = new List<string>();
            this.Comments = new List<string>();
        }

    }
}
