/*
 * Contract exposing a read-only text status for display rotation.
 */
namespace Ponte {
public interface IDisplayRotationDesktop {
    string RotationStatus { get; }
}
}
