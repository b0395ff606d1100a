/*
 * Runs each decorator in sequence, so each one receives the previous decorator's output, and
 * returns the final string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTra.Core.Prompting;

public class PromptDecoratorPipeline
{
    private readonly IReadOnlyList<IPromptDecorator> _decorators;

    public PromptDecoratorPipeline(IEnumerable<IPromptDecorator> decorators)
    {
        if (decorators is null) throw new ArgumentNullException(nameof(decorators));
        // Copying to an array fixes the decorator list and its order at construction.
        _decorators = decorators.ToArray();
    }

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        var current = prompt;
        foreach (var d in _decorators)
        {
            current = d.Decorate(current, ctx);
        }
        return current;
    }
}
