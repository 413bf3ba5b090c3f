/*
 * Disposing the scope removes its context from later requests.
 */
using System;

namespace IF.Assistant.Abstractions.Context
{
    public interface IContextScope : IDisposable
    {
    }
}
