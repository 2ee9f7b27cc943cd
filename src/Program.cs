/*
 * Reads the command-line switches against CMD_ARGS and prints the embedded usage text for help or
 * usage. Otherwise it builds a RipperConfig through ParseArgs, creates and initializes a
 * RipperMain, and runs the first matching one-shot command (devices, open, close, formats, info)
 * in that fixed order; with none of them present it falls through to ripping. ParseArgs checks and
 * converts each switch, throws ArgumentException on a bad value, and fills in the defaults MP3,
 * 44100 Hz and br320. Only exceptions from ripping are caught and printed. Errors from parsing,
 * Init and the device commands propagate out of Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CSAudioCDRipper;
using clUtils.log;
using clUtils.util;

namespace SimplestCDRipper
{
    public class Program
    {
        /// <summary>
        /// Manifest resource name read by ShowUsage; it must match the embedded resource's full
        /// name, namespace and folder prefix included, or GetManifestResourceStream returns
        /// nothing.
        /// </summary>
        private static readonly string USAGE_FILE_NAME = "SimplestCDRipper.Resources.usage.txt";

        private static CommandLineOptionDefinition[] CMD_ARGS = new CommandLineOptionDefinition[] {
            new CommandLineOptionDefinition { LongSwitch="help", ShortSwitch='h', RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="usage", ShortSwitch='?', RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="devices", RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="formats", RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="open", RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="close", RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="test", RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="drive", ShortSwitch='d', RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="info", ShortSwitch='i', RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="destination", ShortSwitch='o', RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="mkdir", RequireParam=false, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="format", ShortSwitch='f', RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="samplerate", ShortSwitch='s', RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="bitrate", ShortSwitch='b', RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="albumname", RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="artist", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="albumart", RequireParam=true, AllowMultiple=false },
            new CommandLineOptionDefinition { LongSwitch="track", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="title", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="filename", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="genre", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="copyright", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="comment", RequireParam=true, AllowMultiple=true },
            new CommandLineOptionDefinition { LongSwitch="year", RequireParam=true, AllowMultiple=true },
        };

        /// <summary>
        /// Keys are the exact text accepted for --samplerate: "44100" matches, but "44.1k" or
        /// "44100 " is not a key, so ParseArgs throws.
        /// </summary>
        private static Dictionary<string, Samplerate> SAMPLE_RATE_ARGS = new Dictionary<string, Samplerate>{
            { "8000", Samplerate.Rate8000 },
            { "11025", Samplerate.Rate11025 },
            { "22050", Samplerate.Rate22050 },
            { "44100", Samplerate.Rate44100 },
            { "48000", Samplerate.Rate48000 },
        };

        /// <summary>
        /// Only these listed values are accepted, so a bitrate of "100" is rejected by ParseArgs;
        /// when --bitrate is absent, br320 is used.
        /// </summary>
        private static Dictionary<string, Bitrate> BIT_RATE_ARGS = new Dictionary<string, Bitrate>
        {
            { "8", Bitrate.br8},
            { "16", Bitrate.br16 },
            { "24", Bitrate.br24 },
            { "32", Bitrate.br32 },
            { "48", Bitrate.br48 },
            { "56", Bitrate.br56 },
            { "64", Bitrate.br64 },
            { "80", Bitrate.br80 },
            { "96", Bitrate.br96 },
            { "112", Bitrate.br112 },
            { "128", Bitrate.br128 },
            { "144", Bitrate.br144 },
            { "160", Bitrate.br160 },
            { "176", Bitrate.br176 },
            { "192", Bitrate.br192 },
            { "224", Bitrate.br224 },
            { "256", Bitrate.br256 },
            { "320", Bitrate.br320 },
        };


        /// <summary>
        /// Help and usage are checked before ParseArgs, so they still print when other switches
        /// carry invalid values.
        /// </summary>
        public static void Main(string[] args)
        {
            ILogger logger = LoggerFactory.CreateLogger("clUtils.log.NullLogger");
            CommandLineOptions opts = CommandLineUtils.Parse(args, CMD_ARGS, true);

            if (opts.Options.ContainsKey("usage") || opts.Options.ContainsKey("help"))
            {
                Console.Out.WriteLine(ShowUsage());
                return;
            }

            // Parsing happens before any drive is touched, so a bad value ends the program before
            // the library is created.
            RipperConfig conf = ParseArgs(opts);


            // Init fills conf.Drives from the library; every later command picks its drive from
            // that list through GetDeviceIndex.
            var ripper = new Ripper.RipperMain { Logger = logger, Conf = conf }.Init();

            // The one-shot switches are tested in this order and the first one present wins; for
            // example "--devices --open" only lists the devices and never ejects.
            if (opts.Options.ContainsKey("devices"))
            {
                // --devices option
                ripper.EnumDevices(Console.Out);
                return;
            }

            if (opts.Options.ContainsKey("open"))
            {
                // --open option
                ripper.OpenCDDoor();
                return;
            }

            if (opts.Options.ContainsKey("close"))
            {
                // --close option
                ripper.CloseCDDoor();
                return;
            }

            if (opts.Options.ContainsKey("formats"))
            {
                // --formats option
                ripper.EnumFormats(Console.Out);
                return;
            }

            if (opts.Options.ContainsKey("info"))
            {
                // --info option
                ripper.EnumTrackInfo(Console.Out);
                return;
            }

            // Only the rip itself is guarded: the exception type, message and stack trace go to
            // stderr, and Main then returns normally.
            try
            {
                ripper.Start(Console.Out);
            }
            catch(Exception e)
            {
                Console.Error.WriteLine("[ERROR] " + e.GetType().FullName + ": " + e.Message);
                Console.Error.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Converts parsed switches into a RipperConfig. For single-value switches only the first
        /// value is read. Invalid input throws ArgumentException, which leaves Main uncaught.
        /// </summary>
        private static RipperConfig ParseArgs(CommandLineOptions opts)
        {
            var conf = new RipperConfig();
            // An empty string means no drive was given; GetDeviceIndex then picks the first drive,
            // index 0.
            conf.TargetDrive = (opts.Options.ContainsKey("drive") ? opts.Options["drive"].First() : "");

            conf.TestRippingPlan = (opts.Options.ContainsKey("test"));

            // Null makes GetOutputDirectory fall back to the current directory. Existence is not
            // checked here; MkDir or the test plan deals with that later.
            conf.DestinationDir = (opts.Options.ContainsKey("destination") ? new DirectoryInfo(opts.Options["destination"].First()) : null);

            conf.AllowCreateDirectory = (opts.Options.ContainsKey("mkdir"));


            conf.AlbumName = (opts.Options.ContainsKey("albumname") ? opts.Options["albumname"].First() : "");

            if(opts.Options.ContainsKey("albumart"))
            {
                var args = opts.Options["albumart"];
                // Rejects a second albumart value here as well, regardless of what the parser
                // allows.
                if (1 < args.Count()) throw new ArgumentException("Switch \"albumart\" can only set once.");
                var albumart = new FileInfo(args.First());
                // The path must name an existing file; missing paths and directories are both
                // rejected.
                if (!albumart.Exists || File.GetAttributes(albumart.FullName).HasFlag(FileAttributes.Directory))
                {
                    throw new ArgumentException("Invalid command line argument \"" + args.First() + "\" for switch \"albumart\". This switch can specify only exists file path.");
                }
                // The extension is compared in lower case, so "Cover.JPG" passes while "cover.gif"
                // or a file with no extension throws.
                if (albumart.Extension.ToLower() != ".png" && albumart.Extension.ToLower() != ".jpg" && albumart.Extension.ToLower() != ".jpeg")
                {
                    throw new ArgumentException("Invalid command line argument \"" + args.First() + "\" for switch \"albumart\". This switch can specify only jpg, jpeg or png file.");
                }
                // Stored as the absolute path resolved at parse time; SaveID3Tags uses it only for
                // MP3 output.
                conf.AlbumArtPath = albumart.FullName;
            }

            // A single artist is applied to every track; several artists must equal the number of
            // tracks, which SetTrackNameInfo checks.
            if (opts.Options.ContainsKey("artist"))
                foreach (var name in opts.Options["artist"])
                {
                    conf.Artists.Add(name);
                }

            // Track numbers are 1-based, so "0", "-2" and "abc" are rejected here. The upper bound
            // and duplicates are checked later against the disc in GetRippingTrack.
            if (opts.Options.ContainsKey("track"))
                foreach (var trackStr in opts.Options["track"])
                {
                    int track;
                    if (!int.TryParse(trackStr, out track) || track < 1)
                    {
                        throw new ArgumentException("Invalid command line argument \"" + trackStr + "\" for switch \"track\"");
                    }
                    conf.Tracks.Add(track);
                }

            // Titles are matched to tracks by position, so their count must equal the number of
            // tracks ripped.
            if (opts.Options.ContainsKey("title"))
                foreach (var title in opts.Options["title"])
                {
                    conf.Titles.Add(title);
                }

            if (opts.Options.ContainsKey("genre"))
                foreach (var value in opts.Options["genre"])
                {
                    conf.Genres.Add(value);
                }

            if (opts.Options.ContainsKey("copyright"))
                foreach (var value in opts.Options["copyright"])
                {
                    conf.Copyrights.Add(value);
                }

            if (opts.Options.ContainsKey("comment"))
                foreach (var value in opts.Options["comment"])
                {
                    conf.Comments.Add(value);
                }

            if (opts.Options.ContainsKey("year"))
                foreach (var value in opts.Options["year"])
                {
                    int y;
                    // The range is inclusive: "1900" and "2099" are accepted, while "1899" or
                    // "2100" throws.
                    if (int.TryParse(value, out y) && 1900 <= y && y <= 2099)
                    {
                        conf.Years.Add(y);
                    }
                    else
                    {
                        throw new ArgumentException("Invalid command line argument \"" + value + "\" for switch \"year\". year must set number between 1900 and 2099.");
                    }
                }

            if (opts.Options.ContainsKey("filename"))
                foreach (var name in opts.Options["filename"])
                {
                    conf.FileNames.Add(name);
                }

            if (opts.Options.ContainsKey("format"))
            {
                Format format;
                var formatStr = opts.Options["format"].First();
                // The value is upper-cased before the enum lookup, so "mp3" and "Flac" resolve to
                // MP3 and FLAC. The enum name, lower-cased, later becomes the file extension.
                if (!Enum.TryParse<Format>(formatStr.ToUpper(), out format))
                {
                    throw new ArgumentException("Invalid command line argument \"" + formatStr + "\" for switch \"format\"");
                }
                conf.FileFormat = format;
            }
            else
            {
                // Default output format when --format is absent.
                conf.FileFormat = Format.MP3;
            }

            if (opts.Options.ContainsKey("samplerate"))
            {
                var rateStr = opts.Options["samplerate"].First();
                if (!SAMPLE_RATE_ARGS.ContainsKey(rateStr))
                {
                    throw new ArgumentException("Invalid command line argument \"" + rateStr + "\" for switch \"samplerate\"");
                }
                conf.SampleRate = SAMPLE_RATE_ARGS[rateStr];
            }
            else
            {
                // Default sample rate when --samplerate is absent.
                conf.SampleRate = Samplerate.Rate44100;
            }

            if (opts.Options.ContainsKey("bitrate"))
            {
                var bitrate = opts.Options["bitrate"].First();
                // Keys are the kbps numbers the user types; each maps to the Bitrate value of the
                // same number.
                if (!BIT_RATE_ARGS.ContainsKey(bitrate))
                {
                    throw new ArgumentException("Invalid command line argument \"" + bitrate + "\" for switch \"bitrate\"");
                }
                conf.Bitrate = BIT_RATE_ARGS[bitrate];
            }
            else
            {
                // Default bitrate when --bitrate is absent.
                conf.Bitrate = Bitrate.br320;
            }

            return conf;
        }

        /// <summary>
        /// Returns the whole embedded usage text. If the resource name does not match, the stream
        /// is null and the StreamReader constructor throws.
        /// </summary>
        private static string ShowUsage()
        {
            using (var reader = new StreamReader(
                Assembly.GetExecutingAssembly().GetManifestResourceStream(USAGE_FILE_NAME)
                ))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
