/*
 * Wraps the AudioCDRipper library object: Init creates it and fills Conf.Drives, and
 * GetDeviceIndex maps the --drive prefix to the drive index that every device operation uses.
 * Start builds a queue of RippingQueueItem from the disc and the config, assigns titles, tag
 * values and output paths, and then either prints the plan or rips. Ripping handles one track at a
 * time. StartRip polls the library's OperationState once a second, while the library's event
 * handlers record a finished item in DoneQueue or, on error, store RippingException and empty
 * Queue to stop the loop. After each finished track, the polling loop writes its tags, removes it
 * and starts the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CSAudioCDRipper;
using clUtils.log;

namespace SimplestCDRipper.Ripper
{
    public class RipperMain
    {
        /// <summary>
        /// Credentials assigned to the library object in Init.
        /// </summary>
        private static readonly string LICENSE_USERNAME;
        private static readonly string LICENSE_KEY;


        public ILogger Logger { get; set; }

        public RipperConfig Conf { get; set; }

        private AudioCDRipper Ripper { get; set; }

        private delegate void RippingEndedHandler(Object sender, EventHandler args);
        private RippingEndedHandler OnRippingEnded;

        /// <summary>
        /// Items not yet finished, with the head being the track currently ripped. StartRip and the
        /// RipDone and RipError handlers share and modify this list.
        /// </summary>
        public List<RippingQueueItem> Queue { get; set; }
        /// <summary>
        /// Item the library has reported done but that is not yet tagged and removed.
        /// Ripper_RipDone sets it; the StartRip loop consumes it and resets it to null.
        /// </summary>
        public RippingQueueItem DoneQueue { get; set; }
        /// <summary>
        /// Set by Ripper_RipError and rethrown by StartRip after the loop ends; it is reset to null
        /// each time a finished item is processed.
        /// </summary>
        public Exception RippingException { get; set; }

        /// <summary>
        /// Assigned in StartRip; SaveID3Tags and the progress, done and error handlers write
        /// through it, so it is only usable after StartRip begins.
        /// </summary>
        private TextWriter RippingProgressWriter{ get; set; }


        /// <summary>
        /// Must run before any other method, because it creates the library object and replaces
        /// Conf.Drives with the devices the library reports. Returns this so it can be chained
        /// after construction.
        /// </summary>
        public RipperMain Init()
        {
            Ripper = new AudioCDRipper
            {
                UserName = LICENSE_USERNAME,
                UserKey = LICENSE_KEY
            };

            // Get the list of CD devices (CD music players generally have only one CD drive)
            Conf.Drives = Ripper.GetDevices();

            return this;
        }

        /// <summary>
        /// Returns -1 when there are no drives and 0 when no --drive was given. Otherwise it
        /// returns the first drive whose name starts with the given text, ignoring case; for
        /// example, "e" against drives named "D..." and "E..." returns 1, and no match gives -1.
        /// </summary>
        public int GetDeviceIndex()
        {
            if (Conf.Drives.Count == 0) return -1;    // can't find

            if (string.IsNullOrEmpty(Conf.TargetDrive)) return 0; // not specified

            var targetDriveLower = Conf.TargetDrive.ToLower();
            var index = 0;
            foreach (var drive in Conf.Drives)
            {
                if (drive.ToLower().StartsWith(targetDriveLower))
                {
                    return index;
                }
                ++index;
            }
            return -1;  //  can't find.
        }

        /// <summary>
        /// Lists the drive names captured at Init, one per line.
        /// </summary>
        public void EnumDevices(TextWriter writer)
        {
            foreach (var drive in Conf.Drives)
            {
                writer.WriteLine(drive);
            }
        }

        public void EnumFormats(TextWriter writer)
        {
            foreach (var format in Ripper.GetFormats())
            {
                writer.WriteLine(format);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no drive matches or the drive is not ready; Main
        /// does not catch it.
        /// </summary>
        public void OpenCDDoor()
        {
            var index = GetDeviceIndex();
            if (index < 0 || !Ripper.CDIsReady(index))
            {
                throw new InvalidOperationException("Device Not Ready");
            }
            Ripper.EjectCD(index);
        }

        public void CloseCDDoor()
        {
            var index = GetDeviceIndex();
            if (index < 0 || !Ripper.CDIsReady(index))
            {
                throw new InvalidOperationException("Device Not Ready");
            }
            Ripper.CloseCD(index);
        }

        /// <summary>
        /// Unlike open and close, a drive that is missing or not ready is reported as a line of
        /// text and the method returns without throwing.
        /// </summary>
        public void EnumTrackInfo(TextWriter writer)
        {
            var index = GetDeviceIndex();
            if (index < 0 || !Ripper.CDIsReady(index))
            {
                writer.WriteLine("[ERROR] Device not ready.");
                return;
            }

            var tracks = Ripper.GetTracks(index);
            foreach (AudioCDRipper.TrackInfo tr in tracks)
            {
                // Custom TimeSpan format: 3 minutes 5.25 seconds prints as "03:05.250".
                string strLen = tr.TrackLengthTime.ToString(@"mm\:ss\.fff");
                writer.WriteLine(string.Format("#{0}, TrackType = \"{1}\", TrackLengthTime = \"{2}\"", tr.TrackNumber, tr.TrackType, strLen));
            }
        }

        /// <summary>
        /// Tracks are resolved and named before the --test check, so the plan shows exactly what a
        /// real rip would use. Any exception thrown here reaches the catch in Main.
        /// </summary>
        public void Start(TextWriter writer)
        {
            Queue = new List<RippingQueueItem>();

            var tracks = GetRippingTrack();

            SetTrackNameInfo(ref tracks);

            if (Conf.TestRippingPlan)
            {
                ShowRippingPlan(writer, tracks);
                return;
            }

            StartRip(writer, tracks);
        }

        /// <summary>
        /// Queries the devices again instead of using Conf.Drives. It reports the destination
        /// directory's state but never creates it.
        /// </summary>
        private void ShowRippingPlan(TextWriter writer, List<RippingQueueItem> tracks)
        {
            var deviceList = Ripper.GetDevices();
            var device = deviceList[GetDeviceIndex()];
            writer.WriteLine("CD drive : " + device);

            writer.WriteLine(string.Format("Output format: {0}", Conf.FileFormat));
            writer.WriteLine(string.Format("Sampling rate: {0}", Conf.SampleRate));
            writer.WriteLine(string.Format("Bit rate: {0}", Conf.Bitrate));

            var outputDir = GetOutputDirectory();
            if (outputDir.Exists)
            {
                writer.WriteLine("Destination directory: " + outputDir.FullName);
            }
            else if (Conf.AllowCreateDirectory)
            {
                writer.WriteLine("Destination directory: " + outputDir.FullName);
                writer.WriteLine("(Create Directory)");
            }
            else
            {
                writer.WriteLine("[ERROR] Directory " + outputDir.FullName + " not found and not allow create directory.");
            }

            writer.WriteLine("---- Tracks ----");

            foreach (var track in tracks)
            {
                writer.WriteLine(track.ToString());
            }
        }

        /// <summary>
        /// The output directory is checked or created before any track is ripped, and handlers are
        /// attached by InitRipper before the first Rip call.
        /// </summary>
        private void StartRip(TextWriter writer, List<RippingQueueItem> tracks)
        {
            MkDir(GetOutputDirectory());

            RippingProgressWriter = writer;
            Queue = tracks;
            InitRipper();

            // On each poll where the library is not ripping, a pending DoneQueue item is tagged
            // and removed, then the new head is started. For tracks 3 and 5: track 3 starts,
            // RipDone sets DoneQueue to it, the next poll tags and removes it and starts 5, and
            // after 5 is handled the queue is empty.
            while (0 < Queue.Count())
            {
                if (Ripper.OperationState != OperationState.Ripping)
                {
                    if (DoneQueue != null)
                    {
                        SaveID3Tags(DoneQueue);
                        Queue.Remove(DoneQueue);
                        RippingException = null;
                        DoneQueue = null;
                    }
                    if (0 < Queue.Count())
                    {
                        StartRipTrack(Queue[0]);
                    }
                }
                // With a one-second poll, up to a second can pass between a track finishing and
                // the next one starting.
                Thread.Sleep(1000);
            }
            // RipError emptied Queue, which ended the loop; the stored error is rethrown so Main
            // prints it instead of the success line.
            if (RippingException != null)
            {
                throw RippingException;
            }
            writer.WriteLine("All tracks done.");
        }

        /// <summary>
        /// The library's SourceTrack takes a zero-based index, so TrackNumber 1 becomes
        /// SourceTrack(0). Clearing SourceTracks first keeps one track per output file.
        /// </summary>
        private void StartRipTrack(RippingQueueItem queue)
        {
            // destination file
            Ripper.DestinatioFile = queue.FilePath.FullName;
            Ripper.SourceTracks.Clear();
            Ripper.SourceTracks.Add(new Options.Core.SourceTrack(queue.TrackNumber - 1));

            Ripper.Rip();
        }

        /// <summary>
        /// Tags are written only for formats other than FLAC, AAC and M4A, and album art only for
        /// MP3. A failure is reported and swallowed, so the remaining tracks still rip.
        /// </summary>
        private void SaveID3Tags(RippingQueueItem queue)
        {
            try
            {
                if (Conf.FileFormat != Format.FLAC && 
                    Conf.FileFormat != Format.AAC && 
                    Conf.FileFormat != Format.M4A)
                {
                    Ripper.TagAlbum = queue.AlbumName;
                    Ripper.TagArtists = new List<string> { queue.ArtistName };
                    Ripper.TagTitle = queue.Title;
                    Ripper.TagTrack = (uint)queue.TrackNumber;
                    Ripper.TagGenres = new List<string> { queue.Genre };
                    Ripper.TagCopyright = queue.Copyright;
                    // Year 0 marks an unset year and is sent as null.
                    Ripper.TagYear = (0 < queue.Year ? queue.Year.ToString() : null);
                    // An empty comment is sent as a single space rather than as an empty string.
                    Ripper.TagComment = (string.IsNullOrEmpty(queue.Comment) ? " " : queue.Comment);

                    // add AlbumArt
                    if (Conf.FileFormat == Format.MP3 && Conf.AlbumArtPath != null)
                    {
                        Ripper.AddImageFromFile(Conf.AlbumArtPath, "Front Cover Artwork", CSID3TagsLib.ImageType.CoverFront);
                    }
                    Ripper.SetID3Tags(queue.FilePath.FullName);
                    RippingProgressWriter.WriteLine("\r" + queue.FilePath.Name + ": ID3Tag written.");
                }
            }
            catch (Exception ex)
            {
                RippingProgressWriter.WriteLine("\r" + queue.FilePath.Name + ": ID3Tag write Failed.");
                RippingProgressWriter.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Without --track, every disc track is queued in disc order. Otherwise the tracks follow
        /// command-line order, so "--track 5 --track 2" rips 5 and then 2. Throws if the drive is
        /// not ready.
        /// </summary>
        private List<RippingQueueItem> GetRippingTrack()
        {
            var index = GetDeviceIndex();
            if (index < 0 || !Ripper.CDIsReady(index))
            {
                throw new InvalidOperationException("Device Not Ready");
            }

            var tracksInfo = Ripper.GetTracks(index);

            if (Conf.Tracks.Count == 0)
            {
                // if --track option not set, rip all tracks.
                return tracksInfo.Select(tr =>
                {
                    return new RippingQueueItem { TrackNumber = tr.TrackNumber };
                }).ToList();
            }

            var q = new List<RippingQueueItem>();
            foreach (var target in Conf.Tracks)
            {
                // On a 12-track disc, --track 13 throws; the lower bound was already enforced in
                // ParseArgs.
                if (tracksInfo.Length < target)
                {
                    throw new IndexOutOfRangeException($"Track Number {target} is Out of bound. (1 - {tracksInfo.Length})");
                }
                // A duplicate would create two items with the same output file, so it is rejected.
                if (q.Any(tr => tr.TrackNumber == target))
                {
                    throw new InvalidOperationException($"Track Number {target} specified multiple times.");
                }
                q.Add(new RippingQueueItem() { TrackNumber = target });
            }
            return q;
        }

        private void SetTrackNameInfo(ref List<RippingQueueItem> queue)
        {
            if (0 < Conf.Titles.Count && Conf.Titles.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of titles does not match the number of songs to be ripped.");
            }
            if (0 < Conf.FileNames.Count && Conf.FileNames.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of file names does not match the number of songs to be ripped.");
            }
            if (1 < Conf.Artists.Count && Conf.Artists.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of artist names does not match the number of songs to be ripped.");
            }
            if (1 < Conf.Genres.Count && Conf.Genres.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of genres does not match the number of songs to be ripped.");
            }
            if (1 < Conf.Copyrights.Count && Conf.Copyrights.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of copyright does not match the number of songs to be ripped.");
            }
            if (1 < Conf.Years.Count && Conf.Years.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of recording years does not match the number of songs to be ripped.");
            }
            if (1 < Conf.Comments.Count && Conf.Comments.Count != queue.Count)
            {
                throw new InvalidOperationException("Number of comments does not match the number of songs to be ripped.");
            }

            if (!string.IsNullOrEmpty(Conf.AlbumName))
            {
                // --albumname option
                for (int i = 0; i < queue.Count; i++)
                {
                    queue[i].AlbumName = Conf.AlbumName;
                }
            }

            for (int i = 0; i < queue.Count; i++)
            {
                // Default title uses a two-digit track number, for example "Track 07".
                queue[i].Title = (0 < Conf.Titles.Count ? Conf.Titles[i] : string.Format("Track {0:00}", queue[i].TrackNumber));
            }

            for (int i = 0; i < queue.Count; i++)
            {
                queue[i].ArtistName = (Conf.Artists.Count == 0 ? "" : (Conf.Artists.Count == 1 ? Conf.Artists[0] : Conf.Artists[i]));
                queue[i].Genre = (Conf.Genres.Count == 0 ? "" : (Conf.Genres.Count == 1 ? Conf.Genres[0] : Conf.Genres[i]));
                queue[i].Copyright = (Conf.Copyrights.Count == 0 ? "" : (Conf.Copyrights.Count == 1 ? Conf.Copyrights[0] : Conf.Copyrights[i]));
                queue[i].Year = (Conf.Years.Count == 0 ? 0 : (Conf.Years.Count == 1 ? Conf.Years[0] : Conf.Years[i]));
                queue[i].Comment = (Conf.Comments.Count == 0 ? "" : (Conf.Comments.Count == 1 ? Conf.Comments[0] : Conf.Comments[i]));
            }

            for (int i = 0; i < queue.Count; i++)
            {
                // Uses the explicit file name, else "07 Title", else "Track 07", then appends the
                // lower-cased format name, so FLAC gives ".flac". The file goes in the output
                // directory.
                var fileName = (0 < Conf.FileNames.Count ? Conf.FileNames[i] :
                                    0 < Conf.Titles.Count ? string.Format("{0:00} {1}", queue[i].TrackNumber, Conf.Titles[i]) :
                                        string.Format("Track {0:00}", queue[i].TrackNumber)) +
                                "." + Conf.FileFormat.ToString().ToLower();
                queue[i].FilePath = new FileInfo(Path.Combine(GetOutputDirectory().FullName, fileName));
            }
        }

        /// <summary>
        /// A null destination resolves to the current directory at the moment of the call.
        /// </summary>
        private DirectoryInfo GetOutputDirectory()
        {
            if (Conf.DestinationDir == null) return new DirectoryInfo(Environment.CurrentDirectory);
            return Conf.DestinationDir;
        }

        /// <summary>
        /// Does nothing when the directory exists; otherwise it creates it only if --mkdir was
        /// given, and throws if not.
        /// </summary>
        private void MkDir(DirectoryInfo output)
        {
            if (output.Exists) return;
            // directory not exists.
            if (Conf.AllowCreateDirectory)
            {
                output.Create();
            }
            else
            {
                throw new InvalidOperationException("Directory " + output.FullName + " not found and not allow create directory.");
            }
        }

        /// <summary>
        /// Attaches the four event handlers and copies drive, format, sample rate and bitrate into
        /// the library. Bits and Channels are fixed at b32 and Stereo whatever the options are.
        /// Resetting DoneQueue and RippingException gives the loop a clean start.
        /// </summary>
        private void InitRipper()
        {
            Ripper.RipProgress += new AudioCDRipper.RipProgressEventHandler(Ripper_RipProgress);
            Ripper.RipError += new AudioCDRipper.RipErrorEventHandler(Ripper_RipError);
            Ripper.RipStart += new AudioCDRipper.RipStartEventHandler(Ripper_RipStart);
            Ripper.RipDone += new AudioCDRipper.RipDoneEventHandler(Ripper_RipDone);

            Ripper.SelectedDriveIndex = GetDeviceIndex();
            Ripper.Format = Conf.FileFormat;
            Ripper.Samplerate = Conf.SampleRate;
            Ripper.Bitrate = Conf.Bitrate;
            Ripper.Bits = Bits.b32;
            Ripper.Channels = Channels.Stereo;
            DoneQueue = null;
            RippingException = null;
        }

        private void Ripper_RipStart(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The leading "\r" rewrites the same console line, for example "Track 03.mp3: 42%".
        /// </summary>
        private void Ripper_RipProgress(object sender, PercentArgs e)
        {
            string filename = new FileInfo(((AudioCDRipper)sender).DestinatioFile).Name;
            RippingProgressWriter.Write(string.Format("\r{0}: {1}%", filename, e.Number));
        }

        /// <summary>
        /// Ignored after an error, and when it repeats for the file already held in DoneQueue.
        /// Otherwise the queue item is found by full path, which matches because StartRipTrack set
        /// DestinatioFile from FilePath.FullName, and stored for the polling loop.
        /// </summary>
        private void Ripper_RipDone(object sender, EventArgs e)
        {
            if (RippingException != null) return;
            var ripper = (AudioCDRipper)sender;
            if (DoneQueue != null && DoneQueue.FilePath.FullName == ripper.DestinatioFile)
            {
                return; // no changed.
            }

            var filename = new FileInfo(ripper.DestinatioFile).Name;
            RippingProgressWriter.WriteLine("\r" + filename + ": Done.");
            // ripping done.
            if (Queue.Count <= 0) return;
            var doneQueue = Queue.FirstOrDefault(x => x.FilePath.FullName.Equals(ripper.DestinatioFile));
            if (doneQueue != null)
            {
                DoneQueue = doneQueue;
            }
        }

        private void Ripper_RipError(object sender, MessageArgs e)
        {
            string filename = new FileInfo(((AudioCDRipper)sender).DestinatioFile).Name;
            RippingProgressWriter.Write("\r" + filename + ": Failed.");
            RippingProgressWriter.WriteLine();
            // The error number is formatted as eight lowercase hex digits, then a tab and the
            // library's text. Clearing Queue ends the StartRip loop at its next check.
            RippingException = new Exception(string.Format("{0:x08}\t{1}", e.Number, e.String));
            Queue.Clear();
        }

    }

    /// <summary>
    /// One track to rip, with its tag values and output file. GetRippingTrack sets TrackNumber and
    /// SetTrackNameInfo fills in the rest.
    /// </summary>
    public class RippingQueueItem
    {
        public int TrackNumber { get; set; }

        public string AlbumName { get; set; }

        public string Title { get; set; }

        public string ArtistName { get; set; }

        public string Genre { get; set; }

        public string Copyright { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Zero means no year; SaveID3Tags then writes no year tag.
        /// </summary>
        public int Year { get; set; }

        public FileInfo FilePath { get; set; }

        /// <summary>
        /// Produces the tab-separated line shown in the --test plan; null fields such as an unset
        /// AlbumName print as empty quotes.
        /// </summary>
        public override string ToString()
        {
            return string.Format("#{0}\t", TrackNumber) +
                string.Format("{0}\t", FilePath) +
                "Album=\"" + AlbumName + "\"\t" +
                "Title=\"" + Title + "\"\t" +
                "Artist=\"" + ArtistName + "\"\t" +
                "Genre=\"" + Genre + "\"\t" +
                "Copyright=\"" + Copyright + "\"\t" +
                $"Year=\"{Year}\"\t" +
                "Comment=\"" + Comment + "\"";
        }
    }
}
