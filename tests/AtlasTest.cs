using System;
using System.Linq;
using Xunit;
using ZALNERO.Atlas.Server;
using ZALNERO.Database.AtlasDatabase;
using DataService = ZALNERO.Atlas.Adapter.DataService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
  /// <summary>
  /// Opens the back end on the ATLAS server stand-in as the host does, signed in to a stored clinic.
  /// </summary>
  public abstract class AtlasTest {
    protected static readonly AtlasServer Server = new AtlasServer();

    protected readonly DataService.Entities Entities;
    protected readonly DataService.Clinic Clinic = new DataService.Clinic {Name = "North clinic"};

    protected AtlasTest() {
      AtlasDatabase.Open(Server.ServiceRoot);
      Entities = AtlasDatabase.Adapter.Entities;
      Entities.AddObject("Clinic", Clinic);
      Entities.SaveChanges();
      AtlasDatabase.Adapter.CurrentClinic = Clinic;
      AtlasDatabase.Adapter.Application = new DataService.Application {Guid = Guid.NewGuid().ToString()};
    }

    /// <summary>
    /// The patient as the server holds it, read by another client; null when it holds none.
    /// </summary>
    protected static DataService.Patient Stored(Patient patient) =>
      new DataService.Entities(Server.ServiceRoot).Patient.Where(p => p.UniqueId == patient.UniqueId).SingleOrDefault();
  }
}
