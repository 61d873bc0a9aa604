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
            if (args.Length == 0 || !Commands.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: examples/run {0} [--option value ...]", string.Join("|", Commands.Keys));
                return 2;
            }
            return Commands[args[0]](new Options(args));
        }

        private static readonly Dictionary<string, Func<Options, int>> Commands = new Dictionary<string, Func<Options, int>>
        {
            { "common", CommonExample.Run },
        };
    }

    /// <summary>
    /// The command line's "--name value" pairs; a name given more than once keeps every value.
    /// </summary>
    public class Options
    {
        private readonly Dictionary<string, List<string>> _values = new Dictionary<string, List<string>>();

        public Options(string[] args)
        {
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                string name = args[i].TrimStart('-');
                if (!_values.ContainsKey(name))
                {
                    _values[name] = new List<string>();
                }
                _values[name].Add(args[i + 1]);
            }
        }

        public string Get(string name, string defaultValue = null)
        {
            return _values.ContainsKey(name) ? _values[name][0] : defaultValue;
        }

        public List<string> All(string name)
        {
            return _values.ContainsKey(name) ? _values[name] : new List<string>();
        }
    }
}
