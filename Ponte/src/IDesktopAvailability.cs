/*
 * Contract with one call, CheckAvailable, that checks desktop availability and returns nothing.
 */
namespace Ponte {
public interface IDesktopAvailability {
    void CheckAvailable();
}
}
