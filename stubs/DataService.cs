// Stand-in for the ATLAS adapter's generated data service client (ZALNERO.Atlas.Adapter.DataService):
// the entity classes with the fields that the back end uses, and the WCF Data Services context that
// reaches the ATLAS server.
using System;
using System.Collections.ObjectModel;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;
using ZALNERO.Atlas.Interface;

namespace ZALNERO.Atlas.Adapter.DataService {
  [DataServiceKey("Id")]
  public class Patient {
    public int Id { get; set; }
    public Guid? UniqueId { get; set; }
    public bool? IsActive { get; set; }
    public string Pid { get; set; }
    public string AlternatePid { get; set; }
    public string BirthDate { get; set; }
    public string ExpectedBirthDate { get; set; }
    public int? Gender { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Address { get; set; }
    public string Address2 { get; set; }
    public string City { get; set; }
    public string ZipCode { get; set; }
    public string County { get; set; }
    public string CreateDate { get; set; }
    public string UpdateDate { get; set; }
    public string Physician { get; set; }
    public string Mobile { get; set; }
    public string Telephone { get; set; }
    public string Email { get; set; }
    public string Insurer { get; set; }
    public string InsuranceNumber { get; set; }
    public bool? IsInsured { get; set; }
    public string ReferredBy { get; set; }
    public string Initials { get; set; }
    public string Municipal { get; set; }
    public string State { get; set; }
    public int? CountryId { get; set; }
    public string Fax { get; set; }
    public string MothersName { get; set; }
    public string Occupation { get; set; }
    public string Remarks { get; set; }
    public string BillingNumber { get; set; }
    public string XmlInfo { get; set; }
    public bool? IsImported { get; set; }
    public string ImportSource { get; set; }
    public string Category1 { get; set; }
    public string Category2 { get; set; }
    public int? ImageId { get; set; }
    public int? ClinicId { get; set; }
    public Clinic Clinic { get; set; }
    public Collection<Session> Sessions { get; set; } = new Collection<Session>();
  }

  [DataServiceKey("Id")]
  public class Session {
    public int Id { get; set; }
    public int? PatientId { get; set; }
    public Guid? ApplicationId { get; set; }
    public Guid? ModuleId { get; set; }
    public string Name { get; set; }
    public string Settings { get; set; }
  }

  [DataServiceKey("Id")]
  public class File {
    public int Id { get; set; }
    public byte[] Data { get; set; }
  }

  [DataServiceKey("Id")]
  public class Clinic {
    public int Id { get; set; }
    public string Name { get; set; }
  }

  public class Application {
    public string Guid { get; set; }
  }

  public class Entities : DataServiceContext {
    public Entities(Uri serviceRoot) : base(serviceRoot) { }

    public DataServiceQuery<Patient> Patient => CreateQuery<Patient>("Patient");
    public DataServiceQuery<Session> Session => CreateQuery<Session>("Session");
    public DataServiceQuery<File> File => CreateQuery<File>("File");
    public DataServiceQuery<Clinic> Clinic => CreateQuery<Clinic>("Clinic");

    public void AddToPatient(Patient patient) => AddObject("Patient", patient);
    public void AddToSession(Session session) => AddObject("Session", session);

    /// <summary>
    /// Raised on the saving thread after SaveChanges, once for each Patient or Session it stored.
    /// </summary>
    public event EventHandler<IHaveChanged> Changed;

    /// <summary>
    /// Unlike DataServiceContext.SaveChanges, which only sends the pending changes, this method
    /// also raises Changed. It hides the base method rather than overriding it, so a call made
    /// through a DataServiceContext reference saves without raising Changed.
    /// </summary>
    public new DataServiceResponse SaveChanges() {
      var changes = base.Entities.Where(e => e.State != EntityStates.Unchanged && (e.Entity is Patient || e.Entity is Session))
                        .Select(e => new { e.Entity, e.State })
                        .ToList();
      var response = base.SaveChanges();
      foreach (var change in changes) {
        var crud = change.State == EntityStates.Added ? Crud.Create : change.State == EntityStates.Deleted ? Crud.Delete : Crud.Update;
        Changed?.Invoke(this, change.Entity is Patient patient
                                ? new Change(PermissionObject.Patient, patient.Id, crud)
                                : new Change(PermissionObject.Session, ((Session) change.Entity).PatientId ?? 0, crud));
      }

      return response;
    }
  }

  public class Change : IHaveChanged {
    public Change(PermissionObject permissionObject, int patientId, Crud crud) {
      PermissionObjectId = (int) permissionObject;
      PatientId = patientId;
      Crud = (int) crud;
    }

    public int PermissionObjectId { get; }
    public int PatientId { get; }
    public int Crud { get; }
  }
}
