// Stand-in for the host's model library SELDAVEX.Common.DatabaseInterface: the interfaces that the
// back end implements, with the members that the back end's classes implement and the host calls.
using System;
using System.Collections.Generic;

namespace SELDAVEX.Common.DatabaseInterface {
  public enum Gender {
    Unknown,
    Male,
    Female
  }

  public class DatabasePermissionException : Exception {
    public DatabasePermissionException(string message) : base(message) { }
  }

  /// <summary>
  /// A MarshalByRefObject whose lease never expires, disposed through Dispose(bool).
  /// </summary>
  public abstract class EternalMarshalByRefObject : MarshalByRefObject, IDisposable {
    public override object InitializeLifetimeService() => null;

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
  }

  public interface IPropertyCollection {
    IEnumerable<string> PropertyNames { get; }
    object this[string propertyName] { get; set; }
    bool PropertyExists(string propertyName);
    Type GetPropertyType(string propertyName);
  }

  public interface IPatient {
    int Id { get; }
    string FirstName { get; set; }
    string LastName { get; set; }
    DateTime BirthDate { get; set; }
    Gender Gender { get; set; }
    IImage Image { get; set; }
    IClinic Clinic { get; }
    IEnumerable<ISession> Sessions { get; }
    ISession SelectedSession { get; set; }
    void Save(bool isLogging = true);
    void Delete();
    T GetInstance<T>() where T : class;
  }

  public interface ISession {
    int Id { get; }
  }

  public interface IProtocol {
    Guid UniqueId { get; set; }
    Guid ModuleId { get; set; }
    Guid ApplicationId { get; set; }
    string Name { get; set; }
    byte[] Settings { get; set; }
  }

  public interface IClinic {
    int Id { get; }
    string Name { get; }
  }

  public interface IImage {
    byte[] Data { get; }
  }

  public interface ITest { }
}
