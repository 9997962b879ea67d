// Stands in for the studio's RSG.Base.OS: long command-line options, parsed by Mono.Options.
using System;
using System.Collections.Generic;
using Mono.Options;

namespace RSG.Base.OS
{
    public class LongOption
    {
        public enum ArgType
        {
            None,
            Required
        }

        internal readonly String Name;
        internal readonly ArgType Argument;
        internal readonly String Description;

        public LongOption(String name, ArgType argType, String description)
        {
            this.Name = name;
            this.Argument = argType;
            this.Description = description;
        }
    }

    public class Getopt
    {
        private Dictionary<String, Object> values = new Dictionary<String, Object>();

        /// <summary>The arguments that are not options, in order.</summary>
        public String[] TrailingOptions { get; private set; }

        public Getopt(String[] args, LongOption[] options)
        {
            OptionSet optionSet = new OptionSet();
            foreach (LongOption option in options)
            {
                String name = option.Name;
                String prototype = option.Argument == LongOption.ArgType.Required ? name + "=" : name;
                optionSet.Add(prototype, option.Description, value => values[name] = value);
            }
            this.TrailingOptions = optionSet.Parse(args).ToArray();
        }

        public bool HasOption(String name)
        {
            return (values.ContainsKey(name));
        }

        public Object this[String name]
        {
            get { return values[name]; }
        }
    }
}
