/*
 * Shared do-nothing IDisposable for callers that need a disposable but have nothing to release.
 */
using System;

namespace TalreVan.Common;
public sealed class NullDisposable: IDisposable
{
    public static IDisposable Instance { get; } = new NullDisposable();
    public void Dispose()
    {
    }
}
