/*
 * Tests the Patient model against the in-memory server. It checks a new patient's defaults, how
 * each field converts to the stored entity, create, update and delete through Save and Delete,
 * refused rights, session selection and creation, image and clinic fallbacks, and how one
 * instance's save refreshes other instances. xUnit builds a new test object for each test, so the
 * AtlasTest constructor reopens the back end, and rights denied in one test do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SELDAVEX.Common.DatabaseInterface;
using Xunit;
using ZALNERO.Atlas.Interface;
using ZALNERO.Database.AtlasDatabase;
using ZALNERO.Database.AtlasDatabase.Properties;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace Tests {
  public class PatientTests : AtlasTest {
    /// <summary>
    /// 1043 is the LCID of nl-NL and Nederland is its native country name. The invariant culture
    /// has no country, giving 0 and an empty name.
    /// </summary>
    [Theory]
    [InlineData("nl-NL", 1043, "Nederland")]
    [InlineData("", 0, "")]
    public void NewPatientStartsWithDefaults(string culture, int countryId, string country) {
      // The culture is swapped for this test and restored in finally so later tests see the
      // original one.
      var previous = CultureInfo.CurrentCulture;
      CultureInfo.CurrentCulture = new CultureInfo(culture);
      try {
        // Taken before construction, so CreateDate must lie between this time and the time of the
        // check; UpdateDate is expected to equal CreateDate.
        var before = DateTime.Now;
        var patient = new Patient();

        Assert.Equal(Clinic.Id, patient.GetPatient.ClinicId);
        Assert.Equal(countryId, patient.CountryId);
        Assert.Equal(country, patient.Country);
        Assert.InRange(patient.CreateDate, before, DateTime.Now);
        Assert.Equal(patient.CreateDate, patient.UpdateDate);
        Assert.NotEqual(Guid.Empty, patient.UniqueId);
        Assert.False(patient.IsSaved);
      }
      finally {
        CultureInfo.CurrentCulture = previous;
      }
    }

    [Fact]
    public void FieldsConvertToTheEntity() {
      var patient = new Patient();
      var entity = patient.GetPatient;
      var changed = new List<string>();
      patient.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

      // A UTC time is stored in round-trip form, ending in Z. A null stored date reads back as
      // default(DateTime).
      patient.BirthDate = new DateTime(1970, 5, 17, 8, 30, 0, DateTimeKind.Utc);
      Assert.Equal("1970-05-17T08:30:00.0000000Z", entity.BirthDate);
      entity.ExpectedBirthDate = null;
      Assert.Equal(default, patient.ExpectedBirthDate);

      // Male is stored as 1, Female as 0 and Unknown as null. An unmapped stored value such as 7
      // reads as Unknown.
      patient.Gender = Gender.Male;
      Assert.Equal(1, entity.Gender);
      patient.Gender = Gender.Female;
      Assert.Equal(0, entity.Gender);
      patient.Gender = Gender.Unknown;
      Assert.Null(entity.Gender);
      entity.Gender = 7;
      Assert.Equal(Gender.Unknown, patient.Gender);

      // Guid.Empty is stored as null and read back as Guid.Empty.
      patient.UniqueId = Guid.Empty;
      Assert.Null(entity.UniqueId);
      Assert.Equal(Guid.Empty, patient.UniqueId);

      // Null stored flags read as false.
      entity.IsInsured = null;
      entity.IsImported = null;
      Assert.False(patient.IsInsured);
      Assert.False(patient.IsImported);

      // Other1, Other2 and Phone are kept in Category1, Category2 and Telephone.
      patient.Other1 = "A";
      patient.Other2 = "B";
      patient.Phone = "555";
      Assert.Equal(new[] {"A", "B", "555"}, new[] {entity.Category1, entity.Category2, entity.Telephone});
      // There is one notification per setter call, so Gender appears three times; writes made
      // straight on the entity raise none.
      Assert.Equal(new[] {"BirthDate", "Gender", "Gender", "Gender", "UniqueId", "Other1", "Other2", "Phone"}, changed);

      // The property collection knows EditAllowed as a bool that is true, and has nothing named
      // Title.
      Assert.Equal(true, patient["EditAllowed"]);
      Assert.True(patient.PropertyExists("EditAllowed"));
      Assert.False(patient.PropertyExists("Title"));
      Assert.Equal(typeof(bool), patient.GetPropertyType("EditAllowed"));
    }

    [Fact]
    public void SaveCreatesThenUpdatesThePatient() {
      var patient = new Patient {LastName = "Jansen"};
      // The first Save creates the patient on the server; the second updates it.
      patient.Save();
      Assert.True(patient.IsSaved);
      Assert.Equal(patient.Id, Stored(patient).Id);

      patient.LastName = "Visser";
      patient.Save();
      Assert.Equal("Visser", Stored(patient).LastName);
    }

    [Fact]
    public void RefusedRightsThrowAndStoreNothing() {
      var stored = new Patient {LastName = "Bakker"};
      stored.Save();
      var unsaved = new Patient();
      foreach (var crud in new[] {Crud.Create, Crud.Update, Crud.Delete}) {
        // Every create, update and delete right is refused for patients and sessions. The denial
        // lasts only for this test's Permissions.
        AtlasDatabase.Permissions.Deny(crud, PermissionObject.Patient);
        AtlasDatabase.Permissions.Deny(crud, PermissionObject.Session);
      }

      Assert.Throws<DatabasePermissionException>(() => unsaved.Save());
      Assert.Null(Stored(unsaved));
      stored.LastName = "Smit";
      Assert.Throws<DatabasePermissionException>(() => stored.Save());
      Assert.Throws<DatabasePermissionException>(() => stored.Delete());
      // Flushes anything a refused call might have queued. The stored name still being Bakker
      // shows that Save and Delete queued nothing.
      Entities.SaveChanges();
      Assert.Equal("Bakker", Stored(stored).LastName);
      Assert.Throws<DatabasePermissionException>(() => new Session().Save());
    }

    [Fact]
    public void LoadedPatientHoldsStoredValuesAndSelectsTheApplicationsSession() {
      var patient = new Patient {FirstName = "Eva", BirthDate = new DateTime(1980, 1, 2)};
      patient.Save();
      // A current session of this application, set before loading, becomes the loaded patient's
      // selection.
      var session = new DataService.Session {ApplicationId = Guid.Parse(AtlasDatabase.Adapter.Application.Guid)};
      AtlasDatabase.Adapter.CurrentSession = session;
      // Detached so the query builds a new entity instead of returning the tracked one, as NotSame
      // checks.
      Entities.Detach(patient.GetPatient);

      var loaded = new Patient(Entities.Patient.Where(p => p.Id == patient.Id).First());
      Assert.NotSame(patient.GetPatient, loaded.GetPatient);
      Assert.True(loaded.IsSaved);
      Assert.Equal(new object[] {"Eva", new DateTime(1980, 1, 2), patient.UniqueId}, new object[] {loaded.FirstName, loaded.BirthDate, loaded.UniqueId});
      // The selection wraps the very CurrentSession entity, not a copy.
      Assert.Same(session, ((Session) loaded.SelectedSession).GetSession);

      // A session of another application leaves the selection, no session clears it.
      AtlasDatabase.Adapter.CurrentSession = new DataService.Session {ApplicationId = Guid.NewGuid()};
      loaded.SetSelectedSession();
      Assert.Same(session, ((Session) loaded.SelectedSession).GetSession);
      AtlasDatabase.Adapter.CurrentSession = null;
      loaded.SetSelectedSession();
      Assert.Null(loaded.SelectedSession);
    }

    [Fact]
    public void DeletedPatientIsGoneAfterSaveChanges() {
      var patient = new Patient();
      patient.Save();
      // Delete only queues the removal; the server keeps the patient until SaveChanges.
      patient.Delete();
      Assert.NotNull(Stored(patient));
      Entities.SaveChanges();
      Assert.Null(Stored(patient));
    }

    [Fact]
    public void ImageIsTheStoredFileElseThePlaceholder() {
      var file = new DataService.File {Data = new byte[] {1, 2, 3}};
      // Stored to get a server Id, then detached so the context no longer tracks the file.
      Entities.AddObject("File", file);
      Entities.SaveChanges();
      Entities.Detach(file);
      var patient = new Patient();
      patient.GetPatient.ImageId = file.Id;
      patient.Save();

      Assert.Equal(new byte[] {1, 2, 3}, patient.Image.Data);
      // A patient without an ImageId gets the placeholder avatar bytes.
      Assert.Equal(Resources.avatar_male_light_on_gray_96x96, new Patient().Image.Data);
    }

    [Fact]
    public void ClinicIsThePatientsElseTheCurrentOne() {
      var other = new DataService.Clinic {Name = "South clinic"};
      Entities.AddObject("Clinic", other);
      Entities.SaveChanges();
      var patient = new Patient();
      // The patient's own ClinicId wins, while a new patient shows the signed-in North clinic.
      patient.GetPatient.ClinicId = other.Id;
      patient.Save();

      Assert.Equal("South clinic", patient.Clinic.Name);
      Assert.Equal(Clinic.Name, new Patient().Clinic.Name);
    }

    [Fact]
    public void SessionAddedToANewPatientIsSavedAfterIt() {
      var patient = new Patient();
      // The session is made before the patient has an Id. The first Save stores both with the
      // session's PatientId set, and the second Save must not store the session again.
      var session = patient.GetInstance<ISession>();
      patient.Save();
      patient.Save();

      var stored = new DataService.Entities(Server.ServiceRoot).Session.Where(s => s.PatientId == patient.Id).ToList();
      Assert.Equal(session.Id, Assert.Single(stored).Id);
      Assert.Equal(session.Id, Assert.Single(new Patient(Entities.Patient.Where(p => p.Id == patient.Id).First()).Sessions).Id);
      // Only ISession is supplied here; the other interfaces throw NotSupportedException.
      Assert.Throws<NotSupportedException>(() => patient.GetInstance<ITest>());
      Assert.Throws<NotSupportedException>(() => patient.GetInstance<IImage>());
    }

    [Fact]
    public void SavedChangesRefreshOtherInstances() {
      var patient = new Patient {LastName = "Mulder"};
      patient.Save();
      // A second instance over the same patient, whose refreshes are counted below.
      var other = new Patient(Entities.Patient.Where(p => p.Id == patient.Id).First());
      var entity = other.GetPatient;
      var changed = new List<string>();
      var sessionsChanged = 0;
      other.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
      other.SessionsChanged += () => sessionsChanged++;

      patient.LastName = "de Vries";
      patient.Save();
      // The save through patient gives other a new entity and one PropertyChanged with an empty
      // name, the convention for every property having changed.
      Assert.NotSame(entity, other.GetPatient);
      Assert.Equal("de Vries", other.LastName);
      Assert.Equal(new[] {""}, changed);

      // Adding a session raises SessionsChanged once and a Sessions notification, and other then
      // lists one session.
      patient.GetInstance<ISession>();
      patient.Save();
      Assert.Equal(1, sessionsChanged);
      Assert.Contains("Sessions", changed);
      Assert.Single(other.Sessions);

      // The subscribers move to a new instance, and a disposed one no longer refreshes.
      other.ReassignSessionsChanged(new Patient(other.GetPatient));
      other.Dispose();
      changed.Clear();
      patient.GetInstance<ISession>();
      patient.Save();
      // The count rising to 2 comes from the new instance, which now holds the moved handler.
      Assert.Equal(2, sessionsChanged);
      Assert.Empty(changed);
    }
  }
}
