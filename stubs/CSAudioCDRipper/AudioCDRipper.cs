// Stand-in for the CD ripping component and its drive, which these machines lack. A drive is a
// subfolder of the folder that the environment variable CDRIPPER_DRIVES names, and its disc is the
// *.wav files in it, in ordinal name order. It does not encode: a rip writes the disc's PCM as a
// WAVE file whatever the format settings say, and SetID3Tags writes an ID3v2 tag into that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using Options.Core;

namespace CSAudioCDRipper
{
    public class AudioCDRipper
    {
        public class TrackInfo
        {
            public int TrackNumber { get; set; }

            public string TrackType { get; set; }

            public TimeSpan TrackLengthTime { get; set; }
        }

        public delegate void RipStartEventHandler(object sender, EventArgs e);
        public delegate void RipProgressEventHandler(object sender, PercentArgs e);
        public delegate void RipDoneEventHandler(object sender, EventArgs e);
        public delegate void RipErrorEventHandler(object sender, MessageArgs e);

        public event RipStartEventHandler RipStart;
        public event RipProgressEventHandler RipProgress;
        public event RipDoneEventHandler RipDone;
        public event RipErrorEventHandler RipError;

        /// <summary>Kept as given; the stand-in does not model the maker's registration.</summary>
        public string UserName { get; set; }

        public string UserKey { get; set; }

        public int SelectedDriveIndex { get; set; }

        public List<SourceTrack> SourceTracks { get; } = new List<SourceTrack>();

        public string DestinatioFile { get; set; }

        public Format Format { get; set; }

        public Samplerate Samplerate { get; set; }

        public Bitrate Bitrate { get; set; }

        public Bits Bits { get; set; }

        public Channels Channels { get; set; }

        public OperationState OperationState { get; private set; }

        public string TagAlbum { get; set; }

        public List<string> TagArtists { get; set; }

        public string TagTitle { get; set; }

        public uint TagTrack { get; set; }

        public List<string> TagGenres { get; set; }

        public string TagCopyright { get; set; }

        /// <summary>Null means no year.</summary>
        public string TagYear { get; set; }

        public string TagComment { get; set; }

        private readonly List<TagLib.Picture> images = new List<TagLib.Picture>();

        private static string[] DriveFolders()
        {
            var root = Environment.GetEnvironmentVariable("CDRIPPER_DRIVES");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new string[0];
            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal).ToArray();
        }

        private static string[] DiscFiles(int index)
        {
            var drives = DriveFolders();
            if (index < 0 || drives.Length <= index) return new string[0];
            return Directory.GetFiles(drives[index], "*.wav").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        public List<string> GetDevices()
        {
            return DriveFolders().Select(Path.GetFileName).ToList();
        }

        public string[] GetFormats()
        {
            return Enum.GetNames(typeof(Format));
        }

        public bool CDIsReady(int index)
        {
            return 0 < DiscFiles(index).Length;
        }

        public void EjectCD(int index)
        {
            File.WriteAllText(Path.Combine(DriveFolders()[index], "tray"), "open");
        }

        public void CloseCD(int index)
        {
            File.WriteAllText(Path.Combine(DriveFolders()[index], "tray"), "closed");
        }

        public TrackInfo[] GetTracks(int index)
        {
            return DiscFiles(index).Select((file, i) =>
            {
                using (var reader = new WaveFileReader(file))
                {
                    return new TrackInfo { TrackNumber = i + 1, TrackType = "Audio", TrackLengthTime = reader.TotalTime };
                }
            }).ToArray();
        }

        /// <summary>
        /// Returns at once with OperationState at Ripping; a background thread copies the first
        /// source track to DestinatioFile, raises RipDone or RipError, and only then goes idle.
        /// </summary>
        public void Rip()
        {
            var source = DiscFiles(SelectedDriveIndex)[SourceTracks[0].Track];
            var destination = DestinatioFile;
            OperationState = OperationState.Ripping;
            RipStart?.Invoke(this, EventArgs.Empty);
            new Thread(() =>
            {
                Exception error = null;
                try
                {
                    Copy(source, destination);
                }
                catch (Exception e)
                {
                    error = e;
                }
                if (error == null)
                    RipDone?.Invoke(this, EventArgs.Empty);
                else
                    RipError?.Invoke(this, new MessageArgs { Number = error.HResult, String = error.Message });
                OperationState = OperationState.Idle;
            }).Start();
        }

        private void Copy(string source, string destination)
        {
            using (var reader = new WaveFileReader(source))
            using (var writer = new WaveFileWriter(destination, reader.WaveFormat))
            {
                var buffer = new byte[reader.WaveFormat.BlockAlign * 4096];
                int read;
                while (0 < (read = reader.Read(buffer, 0, buffer.Length)))
                {
                    writer.Write(buffer, 0, read);
                    RipProgress?.Invoke(this, new PercentArgs { Number = (int)(100 * reader.Position / reader.Length) });
                }
            }
        }

        public void AddImageFromFile(string path, string description, CSID3TagsLib.ImageType type)
        {
            images.Add(new TagLib.Picture(path) { Description = description, Type = (TagLib.PictureType)type });
        }

        /// <summary>
        /// Writes the Tag values and the images added since the last call as an ID3v2 tag into the
        /// WAVE file at path, then forgets the images.
        /// </summary>
        public void SetID3Tags(string path)
        {
            using (var file = TagLib.File.Create(path, "taglib/wav", TagLib.ReadStyle.Average))
            {
                var tag = file.GetTag(TagLib.TagTypes.Id3v2, true);
                tag.Album = TagAlbum;
                tag.Performers = TagArtists.ToArray();
                tag.Title = TagTitle;
                tag.Track = TagTrack;
                tag.Genres = TagGenres.ToArray();
                tag.Copyright = TagCopyright;
                tag.Year = (TagYear == null ? 0 : uint.Parse(TagYear));
                tag.Comment = TagComment;
                tag.Pictures = images.ToArray();
                file.Save();
            }
            images.Clear();
        }
    }
}
