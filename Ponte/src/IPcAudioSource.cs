/*
 * Disposable audio source that hands samples to a settable callback, with error text.
 */
using System;

namespace Ponte {
public interface IPcAudioSource : IDisposable {
    Action<long,byte[]> Samples { get; set; }
    string Error { get; }
    void Start();
}
}
