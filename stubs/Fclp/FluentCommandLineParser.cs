/*
 * Stand-in for the FluentCommandLineParser package (namespace Fclp), which no registry serves here.
 * It holds only what Program calls: options set up fluently, parsed from "-x value" or
 * "--LongName value" (a bool given bare is true, or takes a following true/false), defaults handed
 * to the callbacks of options left out, and a help text of one line per option.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fclp
{
    public class FluentCommandLineParser
    {
        private readonly List<ICommandLineOption> _options = new List<ICommandLineOption>();

        public IEnumerable<ICommandLineOption> Options { get { return _options; } }

        public HelpOption HelpOption { get; private set; }

        public CommandLineOption<T> Setup<T>(char shortName, string longName)
        {
            var option = new CommandLineOption<T>(shortName, longName);
            _options.Add(option);
            return option;
        }

        /// <summary>
        /// helpArgs are ignored and Parse never looks for them, so help appears only when the
        /// caller calls ShowHelp. The FluentCommandLineParser package registers them as help
        /// switches and runs the help callback when one is given.
        /// </summary>
        public HelpOption SetupHelp(params string[] helpArgs)
        {
            HelpOption = new HelpOption();
            return HelpOption;
        }

        public CommandLineParserResult Parse(string[] args)
        {
            var errors = _options.Select(o => o.Bind(args)).Where(e => e != null).ToList();
            return new CommandLineParserResult { HasErrors = errors.Count > 0, ErrorText = string.Join(Environment.NewLine, errors) };
        }
    }

    public interface ICommandLineOption
    {
        char ShortName { get; }

        string LongName { get; }

        string Description { get; }

        /// <summary>
        /// Finds the option in args and hands its value, or its default, to the callback; returns an
        /// error text, or null when all is well.
        /// </summary>
        string Bind(string[] args);
    }

    public class CommandLineOption<T> : ICommandLineOption
    {
        private Action<T> _callback;
        private bool _hasDefault;
        private T _default;
        private bool _required;

        public char ShortName { get; private set; }

        public string LongName { get; private set; }

        public string Description { get; private set; }

        public CommandLineOption(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public CommandLineOption<T> Callback(Action<T> callback)
        {
            _callback = callback;
            return this;
        }

        public CommandLineOption<T> SetDefault(T value)
        {
            _default = value;
            _hasDefault = true;
            return this;
        }

        public CommandLineOption<T> Required()
        {
            _required = true;
            return this;
        }

        public CommandLineOption<T> WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public string Bind(string[] args)
        {
            var name = "'" + ShortName + ":" + LongName + "'";
            var i = Array.FindIndex(args, a => a == "-" + ShortName || a == "--" + LongName);
            if (i < 0)
            {
                if (_required)
                    return "Option " + name + " is required but was not given.";
                if (_hasDefault && _callback != null)
                    _callback(_default);
                return null;
            }

            T value;
            bool flag;
            if (typeof(T) == typeof(bool))
                value = (T)(object)(i + 1 >= args.Length || !bool.TryParse(args[i + 1], out flag) || flag);
            else if (i + 1 >= args.Length)
                return "Option " + name + " needs a value.";
            else
            {
                try
                {
                    value = (T)Convert.ChangeType(args[i + 1], typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return "Option " + name + " value '" + args[i + 1] + "' is not a valid " + typeof(T).Name + ".";
                }
            }

            if (_callback != null)
                _callback(value);
            return null;
        }
    }

    public class HelpOption
    {
        private Action<string> _callback;

        public HelpOption Callback(Action<string> callback)
        {
            _callback = callback;
            return this;
        }

        public void ShowHelp(IEnumerable<ICommandLineOption> options)
        {
            var lines = options.Select(o => string.Format("\t-{0}, --{1}\t{2}", o.ShortName, o.LongName, o.Description));
            if (_callback != null)
                _callback(string.Join(Environment.NewLine, lines));
        }
    }

    public class CommandLineParserResult
    {
        public bool HasErrors { get; set; }

        public string ErrorText { get; set; }
    }
}
