/*
 * Runs the command-line entry point end to end against folder-backed drives found through
 * CDRIPPER_DRIVES, and checks what it prints, the files it writes and the exceptions it throws.
 * The constructor builds the drive folders and sets the variable before each test. Run swaps the
 * console writers around Main and restores them even when Main throws. Dispose removes everything
 * afterwards. Bad switch values must escape Main as ArgumentException, while failures during a run
 * must instead appear on standard error with an "[ERROR]" prefix.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace SimplestCDRipper.Tests
{
    /// <summary>
    /// Runs Program.Main as a user does, on drives made in a new folder for each test: "D" holds no
    /// disc, and "E" holds three tracks of 0.1, 0.2 and 0.3 seconds. The tests share the console and
    /// CDRIPPER_DRIVES, so they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for every test, so each test gets a fresh temporary folder.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        private string Disc => Path.Combine(root, "drives", "E");

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "drives", "D"));
            Directory.CreateDirectory(Disc);
            for (int i = 1; i <= 3; i++)
            {
                using (var writer = new WaveFileWriter(Path.Combine(Disc, $"{i:00}.wav"), new WaveFormat(44100, 16, 2)))
                {
                    // At 44100 Hz, 16 bits and 2 channels, one second is 176400 bytes, so 17640 *
                    // i bytes lasts i tenths of a second; for example, track 2 writes 35280 bytes,
                    // which is 0.2 s. Multiplying by i makes each track's bytes differ, so a
                    // swapped track fails the audio comparison.
                    writer.Write(Enumerable.Range(0, 17640 * i).Select(b => (byte)(b * i)).ToArray(), 0, 17640 * i);
                }
            }
            // This is set on every construction, so Main always sees the current test's folder
            // rather than one an earlier test has since deleted.
            Environment.SetEnvironmentVariable("CDRIPPER_DRIVES", Path.Combine(root, "drives"));
        }

        public void Dispose()
        {
            // The recursive delete also removes tray files and rip output written under root.
            Directory.Delete(root, true);
        }

        private static (string Out, string Err) Run(params string[] args)
        {
            var (stdout, stderr) = (new StringWriter(), new StringWriter());
            // Both writers are saved so the finally block can put back whatever was active before.
            var (oldOut, oldErr) = (Console.Out, Console.Error);
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                Program.Main(args);
            }
            finally
            {
                // Restoring inside finally matters because several tests expect Main to throw;
                // otherwise later output would keep going to a dead StringWriter.
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }
            return (stdout.ToString(), stderr.ToString());
        }

        private static string[] Lines(string text)
        {
            // RemoveEmptyEntries drops the empty piece after the final newline, so only printed
            // lines are compared.
            return text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        private static byte[] Audio(string path)
        {
            // Only the data chunk is read, so headers written by different tools do not affect the
            // comparison.
            using (var reader = new WaveFileReader(path))
            {
                var data = new byte[reader.Length];
                reader.ReadExactly(data);
                return data;
            }
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-?")]
        public void HelpPrintsTheUsageText(string help)
        {
            // Passing "--year 0", which is out of range, proves help is printed without that value
            // causing a throw.
            Assert.Contains("-s, --samplerate RATE", Run(help, "--year", "0").Out);
        }

        [Fact]
        public void DevicesListsEveryDrive()
        {
            // The drives are listed in the order D, E.
            Assert.Equal(new[] { "D", "E" }, Lines(Run("--devices").Out));
        }

        [Fact]
        public void FormatsListsTheFormats()
        {
            Assert.Equal(new[] { "MP3", "FLAC", "AAC", "M4A" }, Lines(Run("--formats").Out));
        }

        [Fact]
        public void OpenOpensTheChosenDrivesTray()
        {
            // The lower-case "e" shows drive letters are matched case-insensitively.
            Run("--open", "-d", "e");
            Assert.Equal("open", File.ReadAllText(Path.Combine(Disc, "tray")));
            // Without -d the first drive, which holds no disc, is chosen.
            Assert.Throws<InvalidOperationException>(() => Run("--open"));
        }

        [Fact]
        public void CloseClosesTheChosenDrivesTray()
        {
            Run("--close", "--drive", "E");
            Assert.Equal("closed", File.ReadAllText(Path.Combine(Disc, "tray")));
        }

        [Fact]
        public void InfoListsTheChosenDrivesTracks()
        {
            var tracks = new[] {
                "#1, TrackType = \"Audio\", TrackLengthTime = \"00:00.100\"",
                "#2, TrackType = \"Audio\", TrackLengthTime = \"00:00.200\"",
                "#3, TrackType = \"Audio\", TrackLengthTime = \"00:00.300\"",
            };
            Assert.Equal(tracks, Lines(Run("-d", "E", "--info").Out));
            Assert.Equal(tracks, Lines(Run("--drive", "e", "-i").Out));
            // Without -d, drive D is chosen, and the missing disc is reported on standard output
            // instead of being thrown.
            Assert.Equal("[ERROR] Device not ready.", Run("--info").Out.Trim());
        }

        [Fact]
        public void TestPrintsTheRippingPlan()
        {
            // Tracks, titles and artists pair by position, so track 3 is named "03 Intro" with
            // artist Ann. Genre and year apply to every track. MP3 and Rate44100 are the defaults
            // when not given.
            var plan = Run("--test", "-d", "E", "--track", "3", "--track", "1", "--title", "Intro", "--title", "Outro",
                "--artist", "Ann", "--artist", "Bob", "--genre", "Jazz", "--year", "2001", "--bitrate", "48", "-o", root).Out;
            Assert.Equal(new[] {
                "CD drive : E",
                "Output format: MP3",
                "Sampling rate: Rate44100",
                "Bit rate: br48",
                "Destination directory: " + root,
                "---- Tracks ----",
                $"#3\t{root}/03 Intro.mp3\tAlbum=\"\"\tTitle=\"Intro\"\tArtist=\"Ann\"\tGenre=\"Jazz\"\tCopyright=\"\"\tYear=\"2001\"\tComment=\"\"",
                $"#1\t{root}/01 Outro.mp3\tAlbum=\"\"\tTitle=\"Outro\"\tArtist=\"Bob\"\tGenre=\"Jazz\"\tCopyright=\"\"\tYear=\"2001\"\tComment=\"\"",
            }, Lines(plan));
        }

        [Fact]
        public void RipWritesTaggedFiles()
        {
            // The upper-case extension checks that the image type is matched regardless of case.
            var cover = Path.Combine(root, "cover.PNG");
            File.WriteAllBytes(cover, new byte[] { 0x89, 0x50, 0x4e, 0x47 });
            var output = Path.Combine(root, "out");
            var printed = Run("-d", "E", "--track", "2", "--track", "1", "--title", "Intro", "--title", "Outro", "--artist", "Ann",
                "--albumname", "Live", "--year", "2001", "--genre", "Jazz", "--albumart", cover, "-o", output, "--mkdir");
            Assert.EndsWith("All tracks done." + Environment.NewLine, printed.Out);

            foreach (var (file, title, track) in new[] { ("02 Intro.mp3", "Intro", 2u), ("01 Outro.mp3", "Outro", 1u) })
            {
                var path = Path.Combine(output, file);
                // Comparing with the source WAV confirms that ripping in the order 2, 1 kept each
                // track's audio with its own number.
                Assert.Equal(Audio(Path.Combine(Disc, $"{track:00}.wav")), Audio(path));
                // The "taglib/wav" type makes TagLib read the file as WAV despite its .mp3 name.
                using (var tagged = TagLib.File.Create(path, "taglib/wav", TagLib.ReadStyle.Average))
                {
                    var tag = tagged.GetTag(TagLib.TagTypes.Id3v2);
                    // One artist name is applied to both tracks.
                    Assert.Equal((title, "Ann", "Live", 2001u, "Jazz", track), (tag.Title, tag.FirstPerformer, tag.Album, tag.Year, tag.FirstGenre, tag.Track));
                    Assert.Equal(TagLib.PictureType.FrontCover, tag.Pictures.Single().Type);
                }
            }

            // With no title the name is just the track number. --mkdir is not needed because the
            // folder now exists.
            var flac = Run("-d", "E", "--track", "1", "-f", "flac", "-o", output).Out;
            Assert.Contains("Track 01.flac: Done.", flac);
            Assert.DoesNotContain("ID3Tag written", flac);
        }

        [Theory]
        [InlineData("--drive", "--drive")]
        [InlineData("--format mp3 --format flac", "--format")]
        [InlineData("--frobnicate", "--frobnicate")]
        [InlineData("-i foo", "foo")]
        [InlineData("--track 0", "\"0\"")]
        [InlineData("--year 1899", "1899")]
        [InlineData("--year 2100", "2100")]
        [InlineData("-f ogg", "ogg")]
        [InlineData("-s 44.1k", "44.1k")]
        [InlineData("-b 40", "\"40\"")]
        [InlineData("--albumart ROOT/missing.png", "only exists file")]
        [InlineData("--albumart ROOT/drives/E/01.wav", "only jpg, jpeg or png")]
        public void InvalidSwitchValuesThrow(string args, string message)
        {
            // Arguments are split on spaces, so root must not contain one. These errors escape
            // Main rather than being printed.
            var error = Assert.Throws<ArgumentException>(() => Run(args.Replace("ROOT", root).Split(' ')));
            Assert.Contains(message, error.Message);
        }

        [Theory]
        [InlineData("--test --track 1 --track 2 --track 3 --artist A --artist B", "InvalidOperationException: Number of artist names")]
        [InlineData("--test --track 4", "IndexOutOfRangeException: Track Number 4 is Out of bound. (1 - 3)")]
        [InlineData("--test --track 2 --track 2", "InvalidOperationException: Track Number 2 specified multiple times.")]
        [InlineData("-o ROOT/missing", "InvalidOperationException: Directory ROOT/missing not found")]
        [InlineData("--track 1 --filename nodir/x -o ROOT", "Exception: 80070003\t")]
        public void RipFailuresArePrinted(string args, string error)
        {
            // "-d E" is prepended so the disc with three tracks is used. Each failure must be
            // reported on standard error, starting with its exception type name.
            var printed = Run(("-d E " + args).Replace("ROOT", root).Split(' '));
            Assert.StartsWith("[ERROR] System." + error.Replace("ROOT", root), printed.Err);
        }
    }
}
