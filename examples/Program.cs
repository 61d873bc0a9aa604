/*
 * Picks one example command by its first argument and hands the remaining arguments, parsed into
 * options, to that command's Run, returning its exit code.
 */
using System;
using System.Collections.Generic;

namespace Velneto.RetailPlatform.Examples
{
    /// <summary>
    /// Runs one part's jobs: examples/run COMMAND [--option value ...].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // An empty or unknown command prints the usage and returns 2.
            if (args.Length == 0 || !Commands.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: examples/run {0} [--option value ...]", string.Join("|", Commands.Keys));
                return 2;
            }
            Options options = new Options(args);
            return Commands[args[0]](options);
        }

        /// <summary>
        /// The bluetooth command also gets the arguments that aren't option values.
        /// </summary>
        private static readonly Dictionary<string, Func<Options, int>> Commands = new Dictionary<string, Func<Options, int>>
        {
            { "common", CommonExample.Run },
            { "bluetooth", options => BluetoothExample.Run(options, options.Rest.ToArray()) },
            { "dvdprep", DvdPrepExample.Run },
        };
    }

    /// <summary>
    /// The command line's "--name value" pairs and the other arguments.
    /// </summary>
    public class Options
    {
        private readonly Dictionary<string, List<string>> _values = new Dictionary<string, List<string>>();

        /// <summary>
        /// The arguments that are no option's value.
        /// </summary>
        public List<string> Rest { get; } = new List<string>();

        public Options(string[] args)
        {
            // Starts at 1 because args[0] is the command name.
            for (int i = 1; i < args.Length; i++)
            {
                // A "--name" that is the last argument has no value and goes into Rest, as does
                // anything not starting with "--"; for dvdprep --order 7 x --usb, order is 7 and
                // Rest is x and --usb.
                if (!args[i].StartsWith("--") || i + 1 == args.Length)
                {
                    Rest.Add(args[i]);
                    continue;
                }
                string name = args[i].Substring(2);
                if (!_values.ContainsKey(name))
                {
                    _values[name] = new List<string>();
                }
                // The next argument is always taken as the value, even if it starts with "--", and
                // is skipped by the loop.
                _values[name].Add(args[++i]);
            }
        }

        /// <summary>
        /// A name given more than once keeps every value, but only the first is returned.
        /// </summary>
        public string Get(string name, string defaultValue = null)
        {
            return _values.ContainsKey(name) ? _values[name][0] : defaultValue;
        }

    }
}
