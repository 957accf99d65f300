/*
 * Abstracts the current UTC time behind an interface that callers implement.
 */
using System;

namespace Belvavio.Core.Eggs
{
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }
}
