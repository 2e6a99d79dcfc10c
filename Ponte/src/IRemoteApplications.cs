using System.Drawing.Imaging;
using System.Net.Security;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZXing;

namespace Ponte {
/// <summary>
/// Lists remote applications, activates one by id, and ends the application session.
/// </summary>
public interface IRemoteApplications {
    object Applications();
    void ActivateApplication(string id);
    void EndApplicationSession();
}
}
