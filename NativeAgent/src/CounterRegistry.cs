/*
 * Exposes one static name-to-count dictionary that starts out null.
 */
using System.Collections.Generic;

internal class CounterRegistry
{
    internal static Dictionary<string, int> Counters;
}
