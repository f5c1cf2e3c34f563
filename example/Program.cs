/*
 * Runs one pass of the back end against the in-memory ATLAS server. It opens the back end, stores
 * a clinic and signs in to it, then creates, reloads, updates and deletes one patient, and also
 * covers its image, its sessions and a protocol's settings, printing each result.
 * AtlasDatabase.Open and the clinic and application setup come first, because a new Patient takes
 * its defaults from them.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using System.Text;
using SELDAVEX.Common.DatabaseInterface;
using ZALNERO.Atlas.Server;
using ZALNERO.Database.AtlasDatabase;
using ZALNERO.Database.AtlasDatabase.Query;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace Example {
  /// <summary>
  /// Does the host's part: starts the ATLAS server stand-in, opens the back end on it, signs in and
  /// runs each job once.
  /// </summary>
  public static class Program {
    public static void Main() {
      // Disposing the server at the end closes its listener, which ends its serving thread.
      using (var server = new AtlasServer()) {
        AtlasDatabase.Open(server.ServiceRoot);
        var entities = AtlasDatabase.Adapter.Entities;
        var clinic = new DataService.Clinic {Name = "Example clinic"};
        entities.AddObject("Clinic", clinic);
        // The clinic is saved before use so the server gives it an Id that new patients can carry
        // as their ClinicId.
        entities.SaveChanges();
        AtlasDatabase.Adapter.CurrentClinic = clinic;
        AtlasDatabase.Adapter.Application = new DataService.Application {Guid = Guid.NewGuid().ToString()};

        var patient = new Patient {FirstName = "Ada", LastName = "Lovelace", BirthDate = new DateTime(1815, 12, 10), Gender = Gender.Female};
        // Prints the defaults a new patient has before any save: its creation time, a country from
        // the current culture, and IsSaved false.
        Console.WriteLine($"New patient: CreateDate {patient.CreateDate:o}, CountryId {patient.CountryId}, IsSaved {patient.IsSaved}");
        patient.Save();
        Console.WriteLine($"Saved patient Id {patient.Id}");

        Patient loaded = null;
        // OverwriteChanges lets the server's values replace those of an entity the context already
        // tracks. Refresh restores the previous merge option even if the query throws.
        entities.Refresh(() => loaded = new Patient(entities.Patient.Where(p => p.Id == patient.Id).First()), MergeOption.OverwriteChanges);
        Console.WriteLine($"Reload: {loaded.FirstName} {loaded.LastName}, born {loaded.BirthDate:d}, {loaded.Gender}, IsSaved {loaded.IsSaved}");

        // Saving through the first instance makes this second one reload, and this handler reports
        // that.
        loaded.PropertyChanged += (sender, e) => Console.WriteLine($"Second instance reloaded (PropertyChanged \"{e.PropertyName}\")");
        patient.LastName = "King";
        patient.Save();
        Console.WriteLine($"Second instance reads LastName {loaded.LastName}");
        // Disposed so it stops reloading on later saves.
        loaded.Dispose();

        var image = new DataService.File {Data = Encoding.UTF8.GetBytes("stored image")};
        entities.AddObject("File", image);
        entities.SaveChanges();
        // The file is stored first so it has an Id to link. A patient with no ImageId shows the
        // placeholder bytes instead.
        patient.GetPatient.ImageId = image.Id;
        patient.Save();
        Console.WriteLine($"Image: {Encoding.UTF8.GetString(patient.Image.Data)}; without one: {new Patient().Image.Data.Length} bytes of placeholder");

        Console.WriteLine($"Clinic: {patient.Clinic.Name}");

        // GetInstance gives a new session for this patient, and the cast reaches its entity. The
        // patient's next Save stores the session with the patient's Id.
        var session = (Session) patient.GetInstance<ISession>();
        // A session is picked as selected only when its ApplicationId equals the signed-in
        // Application's Guid.
        session.GetSession.ApplicationId = Guid.Parse(AtlasDatabase.Adapter.Application.Guid);
        patient.Save();
        Console.WriteLine($"Sessions: {string.Join(", ", patient.Sessions.Select(s => s.Id))}");
        AtlasDatabase.Adapter.CurrentSession = session.GetSession;
        // A fresh instance built on the stored entity picks CurrentSession, since its application
        // matches.
        Console.WriteLine($"Selected session: {new Patient(patient.GetPatient).SelectedSession.Id}");

        var protocol = new Protocol(session.GetSession) {Name = "Balance", Settings = Encoding.UTF8.GetBytes("<settings level=\"2\"/>")};
        session.Save();
        // Detaching makes the next query build a new entity from the server's reply instead of
        // returning the tracked one, so the protocol printed is what was stored.
        entities.Detach(session.GetSession);
        protocol = new Protocol(entities.Session.Where(s => s.Id == session.Id).First());
        Console.WriteLine($"Protocol: {protocol.Name}, {Encoding.UTF8.GetString(protocol.Settings)}");

        // Delete only marks the patient for removal; the server drops it at the following
        // SaveChanges.
        patient.Delete();
        entities.SaveChanges();
        // AsEnumerable reads the whole set and runs Any in memory, so the check needs no server
        // support for Any.
        Console.WriteLine($"Deleted: patient {patient.Id} stored {entities.Patient.AsEnumerable().Any(p => p.Id == patient.Id)}");
      }
    }
  }
}
