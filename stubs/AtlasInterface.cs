// Stand-in for the ATLAS interface library ZALNERO.Atlas.Interface: the change notification and the
// enumerations that rights and log entries are given in.
namespace ZALNERO.Atlas.Interface {
  public enum PermissionObject {
    Patient,
    Session
  }

  public enum Crud {
    Create,
    Read,
    Update,
    Delete
  }

  /// <summary>
  /// A change saved on the server: PermissionObjectId and Crud hold a PermissionObject and a Crud.
  /// </summary>
  public interface IHaveChanged {
    int PermissionObjectId { get; }
    int PatientId { get; }
    int Crud { get; }
  }
}
