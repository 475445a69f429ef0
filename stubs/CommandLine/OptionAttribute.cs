// Stand-in for the 1.9 API of the CommandLineParser library, which the served versions (2.x) lack.
// It holds only the members that OpenProcessHandler calls.
using System;

namespace CommandLine
{
    /// <summary>
    /// Binds a short option such as "-m value" to a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public char ShortName { get; private set; }

        public bool Required { get; set; }

        public OptionAttribute(char shortName)
        {
            ShortName = shortName;
        }
    }

    /// <summary>
    /// Binds a short option to a string array property; it takes the values up to the next option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionArrayAttribute : OptionAttribute
    {
        public OptionArrayAttribute(char shortName)
            : base(shortName)
        {
        }
    }
}
