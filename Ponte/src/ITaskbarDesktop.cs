/*
 * Contract with one call that returns a RemoteFrame for the taskbar.
 */
namespace Ponte {
public interface ITaskbarDesktop {
    RemoteFrame TaskbarFrame();
}
}
