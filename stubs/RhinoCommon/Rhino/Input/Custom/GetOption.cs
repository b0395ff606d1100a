// Stand-in for RhinoCommon (the CAD host's API): command-line prompts that offer clickable options.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private string _prompt = string.Empty;
        private CommandLineOption _picked;

        private protected GetBaseClass() { }

        /// <summary>
        /// Where prompts read the user's answer; set by the host program or a test. Unset, or
        /// returning null (no more input), counts as the user cancelling.
        /// </summary>
        internal static Func<string> ReadLine { get; set; }

        public void SetCommandPrompt(string prompt)
        {
            _prompt = prompt ?? string.Empty;
        }

        /// <summary>Adds an option shown on the prompt; returns its 1-based index.</summary>
        public int AddOption(string englishOption, string englishOptionValue)
        {
            if (string.IsNullOrWhiteSpace(englishOption) || englishOption.Any(char.IsWhiteSpace))
                throw new ArgumentException("An option name is one word.", nameof(englishOption));
            var option = new CommandLineOption(englishOption, englishOptionValue, _options.Count + 1);
            _options.Add(option);
            return option.Index;
        }

        /// <summary>The option the user picked by the last prompt, or null.</summary>
        public CommandLineOption Option() => _picked;

        /// <summary>
        /// Prints the prompt with its options, reads one answer and interprets it: an option's name
        /// (or a prefix of exactly one name, case-insensitive) picks it; an empty answer is Nothing;
        /// anything else, or no input, cancels.
        /// </summary>
        private protected GetResult Prompt()
        {
            _picked = null;
            string options = _options.Count == 0 ? string.Empty : " ( " + string.Join("  ", _options.Select(o => o.EnglishName)) + " )";
            RhinoApp.WriteLine(_prompt + options + ":");

            string answer = ReadLine?.Invoke();
            if (answer == null)
                return GetResult.Cancel;
            answer = answer.Trim().TrimStart('_');
            if (answer.Length == 0)
                return GetResult.Nothing;

            var picked = _options.FirstOrDefault(o => string.Equals(o.EnglishName, answer, StringComparison.OrdinalIgnoreCase));
            if (picked == null)
            {
                var candidates = _options.Where(o => o.EnglishName.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 1)
                    picked = candidates[0];
            }
            if (picked == null)
            {
                RhinoApp.WriteLine($"Unknown command option \"{answer}\".");
                return GetResult.Cancel;
            }
            _picked = picked;
            return GetResult.Option;
        }
    }

    /// <summary>A prompt whose answers are its options.</summary>
    public class GetOption : GetBaseClass
    {
        public GetOption() { }

        public GetResult Get() => Prompt();
    }

    /// <summary>One option offered on a command-line prompt.</summary>
    public class CommandLineOption
    {
        internal CommandLineOption(string englishName, string englishValue, int index)
        {
            EnglishName = englishName;
            EnglishValue = englishValue;
            Index = index;
        }

        public string EnglishName { get; }

        internal string EnglishValue { get; }

        internal int Index { get; }
    }
}
