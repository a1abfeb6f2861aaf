// Stand-in for the CommandLineParser 1.9 library, which no package registry here serves: only the
// members that Options.cs and Program.cs call, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }

        public string LongName { get; private set; }

        public bool Required { get; set; }

        public string HelpText { get; set; }

        // The names as the usage and the errors show them, e.g. "-u, --username"
        internal string Names(string separator)
        {
            return "-" + ShortName + separator + "--" + LongName;
        }

        internal static IEnumerable<KeyValuePair<PropertyInfo, OptionAttribute>> Of(object options)
        {
            foreach (PropertyInfo property in options.GetType().GetProperties())
            {
                var option = (OptionAttribute)GetCustomAttribute(property, typeof(OptionAttribute));
                if (option != null)
                {
                    yield return new KeyValuePair<PropertyInfo, OptionAttribute>(property, option);
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParserStateAttribute : Attribute
    {
        internal static PropertyInfo Of(object options)
        {
            return options.GetType().GetProperties().FirstOrDefault(p => IsDefined(p, typeof(ParserStateAttribute)));
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }

    public interface IParserState
    {
        IList<string> Errors { get; }
    }

    public class ParserState : IParserState
    {
        private readonly List<string> errors = new List<string>();

        public IList<string> Errors
        {
            get { return errors; }
        }
    }

    public class Parser
    {
        public static readonly Parser Default = new Parser();

        // Fills the [Option] properties of options from args. On --help or on any error, prints what
        // the [HelpOption] method returns and gives false.
        public bool ParseArguments(string[] args, object options)
        {
            var state = new ParserState();
            var found = new HashSet<OptionAttribute>();
            var known = OptionAttribute.Of(options).ToList();
            bool help = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Only a separate "-u" or "--username" argument matches here, unlike the real
                // library, which also reads joined forms such as "--username=bob".
                var match = known.FirstOrDefault(o => args[i] == "-" + o.Value.ShortName || args[i] == "--" + o.Value.LongName);
                if (args[i] == "--help")
                {
                    help = true;
                }
                else if (match.Value == null)
                {
                    state.Errors.Add(args[i] + " is an unknown option.");
                }
                else if (i + 1 == args.Length || args[i + 1].StartsWith("-"))
                {
                    state.Errors.Add(match.Value.Names("/") + " has no value.");
                }
                else
                {
                    // Every matched option takes the next argument and sets it as a string, so
                    // only string properties can be filled; the real CommandLineParser converts
                    // the value to the property's type and lets bool options stand without a
                    // value.
                    match.Key.SetValue(options, args[++i], null);
                    found.Add(match.Value);
                }
            }
            foreach (var option in known)
            {
                if (option.Value.Required && !found.Contains(option.Value) && !help)
                {
                    state.Errors.Add(option.Value.Names("/") + " required option is missing.");
                }
            }

            PropertyInfo stateProperty = ParserStateAttribute.Of(options);
            if (stateProperty != null)
            {
                stateProperty.SetValue(options, state, null);
            }
            if (!help && state.Errors.Count == 0)
            {
                return true;
            }
            MethodInfo usage = options.GetType().GetMethods().FirstOrDefault(m => Attribute.IsDefined(m, typeof(HelpOptionAttribute)));
            if (usage != null)
            {
                Console.WriteLine(usage.Invoke(options, null));
            }
            return false;
        }
    }
}

namespace CommandLine.Text
{
    public class HelpText
    {
        private readonly StringBuilder text = new StringBuilder();

        // Lists each option of options; onError may first add the parse errors.
        public static HelpText AutoBuild(object options, Action<HelpText> onError)
        {
            var help = new HelpText();
            onError(help);
            foreach (var option in OptionAttribute.Of(options))
            {
                help.text.AppendFormat("  {0,-20}{1}{2}", option.Value.Names(", "), option.Value.Required ? "Required. " : "", option.Value.HelpText).AppendLine();
            }
            return help;
        }

        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            PropertyInfo stateProperty = ParserStateAttribute.Of(options);
            var state = stateProperty == null ? null : (IParserState)stateProperty.GetValue(options, null);
            if (state != null && state.Errors.Count > 0)
            {
                current.text.AppendLine("ERROR(S):");
                foreach (string error in state.Errors)
                {
                    current.text.AppendLine("  " + error);
                }
                current.text.AppendLine();
            }
        }

        public override string ToString()
        {
            return text.ToString();
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
