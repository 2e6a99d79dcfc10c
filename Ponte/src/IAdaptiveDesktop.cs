/*
 * Contract for getting a desktop frame as bytes at a given width and quality.
 */
namespace Ponte {
public interface IAdaptiveDesktop {
    byte[] Frame(int width, int quality);
}
}
