// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.ComponentModel;
using System.Globalization;

namespace Octopus.Shared.Internals.Options;

/// <summary>An argument that does not fit the option it was given to.</summary>
public class OptionException : Exception
{
    public OptionException(string message, string optionName) : base(message)
    {
        OptionName = optionName;
    }

    public OptionException(string message, string optionName, Exception innerException) : base(message, innerException)
    {
        OptionName = optionName;
    }

    public string OptionName { get; }
}

/// <summary>
/// One command-line option. The prototype names it, with aliases split by '|'
/// ("b|backup="; an alias may repeat the marker: "username=|user="); a trailing '=' means it takes a value,
/// a trailing ':' that the value may be left out.
/// </summary>
public class Option
{
    readonly Action<string?> action;

    internal Option(string prototype, string description, Action<string?> action, bool hide, bool password, bool requiresArgument, bool required = false, bool handlesHelp = false, bool getDefaultValue = false, bool isExperimental = false)
    {
        if (string.IsNullOrWhiteSpace(prototype)) throw new ArgumentException("An option needs a name.", nameof(prototype));
        Prototype = prototype;
        Description = description;
        this.action = action;
        Hidden = hide;
        Password = password;
        RequiresArgument = requiresArgument;
        Required = required;
        HandlesHelp = handlesHelp;
        GetDefaultValue = getDefaultValue;
        IsExperimental = isExperimental;

        var last = prototype[^1];
        TakesValue = last == '=' || last == ':';
        ValueIsOptional = last == ':';
        Names = prototype.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(n => n.TrimEnd('=', ':')).ToArray();
    }

    public string Prototype { get; }
    public string Description { get; }
    public string[] Names { get; }
    public bool TakesValue { get; }
    public bool ValueIsOptional { get; }

    /// <summary>Left out of the option list that help prints.</summary>
    public bool Hidden { get; }

    /// <summary>The value is a secret: help and logs never show it.</summary>
    public bool Password { get; }

    /// <summary>The option is of no use without a value that is not empty.</summary>
    public bool RequiresArgument { get; }

    /// <summary>The option must be given: parsing fails without it.</summary>
    public bool Required { get; }

    /// <summary>A required option that need not be given when help is asked for (--help).</summary>
    public bool HandlesHelp { get; }

    /// <summary>Left out, the command takes the value it already has (the instance's settings).</summary>
    public bool GetDefaultValue { get; }

    /// <summary>Not settled yet: help marks it as experimental.</summary>
    public bool IsExperimental { get; }

    internal void Invoke(string name, string? value)
    {
        if (RequiresArgument && string.IsNullOrEmpty(value))
            throw new OptionException($"A value must be given for the option '{name}'.", name);
        action(value);
    }
}

/// <summary>The options one command understands, and the parser that hands each argument to its option.</summary>
public class OptionSet : IEnumerable<Option>
{
    readonly List<Option> options = new();
    readonly Dictionary<string, Option> byName = new(StringComparer.OrdinalIgnoreCase);

    public OptionSet Add(string prototype, string description, Action<string> action, bool hide = false, bool password = false, bool requiresArgument = false, bool required = false, bool handlesHelp = false, bool isHidden = false, bool getDefaultValue = false, bool isExperimental = false)
        => Add(new Option(prototype, description, v => action(v!), hide || isHidden, password, requiresArgument, required, handlesHelp, getDefaultValue, isExperimental));

    /// <summary>An option without a help line (a switch the program reads for itself).</summary>
    public OptionSet Add(string prototype, Action<string> action)
        => Add(prototype, string.Empty, action, hide: true);

    public OptionSet Add<T>(string prototype, string description, Action<T> action, bool hide = false, bool password = false, bool requiresArgument = false, bool required = false, bool handlesHelp = false, bool isHidden = false, bool getDefaultValue = false, bool isExperimental = false)
        => Add(new Option(prototype, description, v => action(Convert<T>(prototype, v)), hide || isHidden, password, requiresArgument, required, handlesHelp, getDefaultValue, isExperimental));

    public OptionSet Add(Option option)
    {
        foreach (var name in option.Names)
        {
            if (byName.ContainsKey(name))
                throw new ArgumentException($"The option '{name}' is already defined.", nameof(option));
        }
        options.Add(option);
        foreach (var name in option.Names) byName[name] = option;
        return this;
    }

    static T Convert<T>(string prototype, string? value)
    {
        if (value == null) return default!;
        try
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            return (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, value)!;
        }
        catch (Exception ex)
        {
            throw new OptionException($"Could not convert the value '{value}' of the option '{prototype}' to {typeof(T).Name}.", prototype, ex);
        }
    }

    /// <summary>
    /// Hands each known option ("-name", "--name" or "/name", its value after '=' or ':' or as the
    /// next argument) to its action, in order, and returns the arguments no option took. A required
    /// option that was not given fails the parse.
    /// </summary>
    public List<string> Parse(IEnumerable<string> arguments)
    {
        var unprocessed = new List<string>();
        var args = arguments.ToList();
        var given = new HashSet<Option>();
        for (var i = 0; i < args.Count; i++)
        {
            var argument = args[i];
            if (argument == "--")
            {
                unprocessed.AddRange(args.Skip(i + 1));
                break;
            }

            if (!TrySplit(argument, out var name, out var inlineValue) || !byName.TryGetValue(name, out var option))
            {
                unprocessed.Add(argument);
                continue;
            }

            given.Add(option);
            if (!option.TakesValue)
            {
                option.Invoke(name, inlineValue ?? name);
                continue;
            }

            if (inlineValue != null)
            {
                option.Invoke(name, inlineValue);
            }
            else if (i + 1 < args.Count && !(option.ValueIsOptional && LooksLikeOption(args[i + 1])))
            {
                option.Invoke(name, args[++i]);
            }
            else if (option.ValueIsOptional)
            {
                option.Invoke(name, null);
            }
            else
            {
                throw new OptionException($"Missing required value for option '{argument}'.", name);
            }
        }

        var helpAsked = args.Any(a => TrySplit(a, out var n, out _) && string.Equals(n, "help", StringComparison.OrdinalIgnoreCase));
        var missing = options.FirstOrDefault(o => o.Required && !given.Contains(o) && !(o.HandlesHelp && helpAsked));
        if (missing != null)
            throw new OptionException($"The option '--{missing.Names[0]}' is required.", missing.Names[0]);
        return unprocessed;
    }

    bool LooksLikeOption(string argument) => TrySplit(argument, out var name, out _) && byName.ContainsKey(name);

    static bool TrySplit(string argument, out string name, out string? value)
    {
        name = string.Empty;
        value = null;
        string rest;
        if (argument.StartsWith("--")) rest = argument[2..];
        else if (argument.StartsWith("-") || argument.StartsWith("/")) rest = argument[1..];
        else return false;
        if (rest.Length == 0) return false;

        var separator = rest.IndexOfAny(new[] { '=', ':' });
        if (separator > 0)
        {
            name = rest[..separator];
            value = rest[(separator + 1)..];
        }
        else
        {
            name = rest;
        }
        return true;
    }

    /// <summary>
    /// Prints the options that are not hidden, one a line, with their descriptions; an experimental
    /// option is marked so.
    /// </summary>
    public void WriteOptionDescriptions(TextWriter output)
    {
        foreach (var option in options.Where(o => !o.Hidden))
        {
            var names = string.Join(", ", option.Names.Select(n => (n.Length == 1 ? "-" : "--") + n + (option.TakesValue ? (option.ValueIsOptional ? "[=VALUE]" : "=VALUE") : "")));
            var description = option.Description;
            if (option.IsExperimental && !description.StartsWith("Experimental", StringComparison.OrdinalIgnoreCase))
                description = "Experimental: " + description;
            output.WriteLine("      " + names.PadRight(30) + " " + description);
        }
    }

    public IEnumerator<Option> GetEnumerator() => options.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
