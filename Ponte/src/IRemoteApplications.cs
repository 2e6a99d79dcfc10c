/*
 * Contract to list applications, activate one by id, and end the session.
 */
namespace Ponte {
public interface IRemoteApplications {
    object Applications();
    void ActivateApplication(string id);
    void EndApplicationSession();
}
}
