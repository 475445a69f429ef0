// Stand-in for the 1.9 API of the CommandLineParser library, which the served versions (2.x) lack.
// It holds only the members that OpenProcessHandler calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    /// <summary>
    /// Fills the option properties of an object from command-line arguments.
    /// </summary>
    public class Parser
    {
        private static readonly Parser defaultParser = new Parser();

        public static Parser Default
        {
            get { return defaultParser; }
        }

        private static bool IsOption(string arg)
        {
            return arg.Length == 2 && arg[0] == '-' && char.IsLetter(arg[1]);
        }

        /// <summary>
        /// Returns false on an unknown option, an option without a value, a value that does not
        /// convert to the property's type, or a missing required option.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var properties = options.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(p => new { Property = p, Option = p.GetCustomAttribute<OptionAttribute>() })
                .Where(x => x.Option != null)
                .ToList();
            var found = new HashSet<char>();

            int i = 0;
            while (i < args.Length)
            {
                var target = IsOption(args[i]) ? properties.FirstOrDefault(x => x.Option.ShortName == args[i][1]) : null;
                if (target == null)
                {
                    return false;
                }
                i++;

                var values = new List<string>();
                while (i < args.Length && !IsOption(args[i]) &&
                    (values.Count == 0 || target.Option is OptionArrayAttribute))
                {
                    values.Add(args[i]);
                    i++;
                }
                if (values.Count == 0)
                {
                    return false;
                }

                try
                {
                    object value = target.Option is OptionArrayAttribute
                        ? (object)values.ToArray()
                        : Convert.ChangeType(values[0], target.Property.PropertyType);
                    target.Property.SetValue(options, value);
                }
                catch (FormatException)
                {
                    return false;
                }
                catch (OverflowException)
                {
                    return false;
                }
                found.Add(target.Option.ShortName);
            }

            return properties.All(x => !x.Option.Required || found.Contains(x.Option.ShortName));
        }
    }
}
