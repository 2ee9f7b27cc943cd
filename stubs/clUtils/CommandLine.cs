// Replacement for the clUtils library (command-line parsing), which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace clUtils.util
{
    public class CommandLineOptionDefinition
    {
        public string LongSwitch { get; set; }

        /// <summary>'\0' where the switch has no short form.</summary>
        public char ShortSwitch { get; set; }

        public bool RequireParam { get; set; }

        public bool AllowMultiple { get; set; }
    }

    public class CommandLineOptions
    {
        /// <summary>Each long switch given, with its values in the order given.</summary>
        public Dictionary<string, List<string>> Options { get; } = new Dictionary<string, List<string>>();
    }

    public static class CommandLineUtils
    {
        /// <summary>
        /// "--name" and "-c" select a switch. A switch with RequireParam takes the next argument as
        /// its value. With strict, unknown switches and arguments that belong to no switch throw;
        /// otherwise they are skipped.
        /// </summary>
        public static CommandLineOptions Parse(string[] args, CommandLineOptionDefinition[] definitions, bool strict)
        {
            var opts = new CommandLineOptions();
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                CommandLineOptionDefinition def = null;
                if (arg.StartsWith("--"))
                    def = definitions.FirstOrDefault(d => d.LongSwitch == arg.Substring(2));
                else if (arg.Length == 2 && arg[0] == '-')
                    def = definitions.FirstOrDefault(d => d.ShortSwitch == arg[1]);

                if (def == null)
                {
                    if (strict) throw new ArgumentException("Unknown command line argument \"" + arg + "\"");
                    continue;
                }

                List<string> values;
                if (!opts.Options.TryGetValue(def.LongSwitch, out values))
                {
                    values = new List<string>();
                    opts.Options.Add(def.LongSwitch, values);
                }
                else if (!def.AllowMultiple)
                {
                    throw new ArgumentException("Switch \"" + arg + "\" can only set once.");
                }

                if (def.RequireParam)
                {
                    if (i + 1 == args.Length) throw new ArgumentException("Switch \"" + arg + "\" requires a value.");
                    values.Add(args[++i]);
                }
            }
            return opts;
        }
    }
}
