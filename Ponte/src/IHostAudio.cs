/*
 * Disposable audio contract: start by string id, then read bytes after a position.
 */
using System;

namespace Ponte {
public interface IHostAudio : IDisposable {
    string Id { get; }
    DateTime LastRead { get; }
    long Position { get; }
    void Start(string id);
    byte[] Read(long after);
}
}
