/*
 * Wraps a data-service patient entity as an IPatient, so that most properties read and write
 * straight through to the entity and raise PropertyChanged. Images, the clinic and sessions are
 * loaded lazily from AtlasDatabase.Adapter.Entities on first access and then cached in fields.
 * Save checks permissions, then either updates or adds the entity depending on IsSaved, and
 * afterwards saves any unsaved sessions. Each instance subscribes to the adapter's DataChanged
 * event when it is built and unsubscribes in Dispose. That event reloads the patient entity or the
 * session list when a change for this patient's Id arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Services.Client;
using System.Globalization;
using System.Linq;
using SELDAVEX.Common.DatabaseInterface;
using ZALNERO.Atlas.Adapter;
using ZALNERO.Atlas.Interface;
using ZALNERO.Database.AtlasDatabase.Annotations;
using ZALNERO.Database.AtlasDatabase.Properties;
using ZALNERO.Database.AtlasDatabase.Query;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace ZALNERO.Database.AtlasDatabase {
  public class Patient : EternalMarshalByRefObject, IPatient, IPropertyCollection, INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Passing an empty string, as OnPatientChanged does, follows the INotifyPropertyChanged
    /// convention that all properties changed.
    /// </summary>
    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public IEnumerable<string> PropertyNames { get; private set; }

    /// <summary>
    /// Only "EditAllowed" has a value, and it is always true; every other name reads as null, and
    /// writes are ignored.
    /// </summary>
    public object this[string propertyName] {
      get {
        if (propertyName == "EditAllowed") {
          return true;
        }

        return null;
      }
      set { }
    }

    public bool PropertyExists(string propertyName) {
      // PropertyNames is set to the single entry "EditAllowed" by the constructor, so only that
      // name returns true.
      return PropertyNames.Any(t => t == propertyName);
    }

    public Type GetPropertyType(string propertyName) {
      if (propertyName == "EditAllowed") {
        return typeof(bool);
      }

      return null;
    }

    #region IPatient implementation

    // private classes
    private DataService.Patient patient;
    private DataService.File image;
    private ObservableCollection<Session> sessions;

    // private variables
    private IClinic clinic;
    private IImage file;

    /// <summary>
    /// Set to false for a new patient and to true once it is loaded or created; it chooses between
    /// update and create in Save and gates the patient refresh.
    /// </summary>
    private bool isSaved;
    /// <summary>
    /// These four values are kept only in this object and are never copied into the patient entity.
    /// </summary>
    private string middlename;
    private string address3;
    private string salutation;
    private string title;

    /// <summary>
    /// Save status of patient.
    /// There is 1 instance of a patient.
    /// The current client and the server set the saved status.
    /// </summary>
    public bool IsSaved {
      get => isSaved;
      set {
        isSaved = value;
        OnPropertyChanged("IsSaved");
      }
    }

    public DataService.Patient GetPatient => patient;

    /// <summary>
    /// Action to reassign (refresh) the sessions collection
    /// </summary>
    public event Action SessionsChanged;

    /// <summary>
    /// Reads through to the entity; for a new patient this is only meaningful after SaveNewPatient
    /// has run SaveChanges.
    /// </summary>
    public int Id => patient.Id;

    public bool? Active {
      get => patient.IsActive;
      set {
        patient.IsActive = value;
        OnPropertyChanged("Active");
      }
    }

    /// <summary>
    /// Attach the eventhandler to another patient instance
    /// </summary>
    /// <param name="newPatient"></param>
    internal void ReassignSessionsChanged(Patient newPatient) {
      if (newPatient != null) {
        newPatient.SessionsChanged = SessionsChanged;
      }

      SessionsChanged = null;
    }


    /// <summary>
    /// Globally unique ID, used for matching entries from other servers.
    /// </summary>
    public Guid UniqueId {
      // Guid.Empty and null are treated as the same value: an empty Guid is stored as null and a
      // null is read back as Guid.Empty.
      get => patient.UniqueId ?? Guid.Empty;
      set {
        patient.UniqueId = value != Guid.Empty ? value : (Guid?) null;
        OnPropertyChanged("UniqueId");
      }
    }

    /// <summary>
    /// Social security number (personidentificatie)
    /// </summary>
    public string SocialSecurityNumber {
      get => patient.Pid;
      set {
        patient.Pid = value;
        OnPropertyChanged("SocialSecurityNumber");
      }
    }

    /// <summary>
    /// Patient number at the institute
    /// </summary>
    public string PatientNo {
      get => patient.AlternatePid;
      set {
        patient.AlternatePid = value;
        OnPropertyChanged("PatientNo");
      }
    }

    public DateTime BirthDate {
      // Dates are stored in the entity as ISO 8601 strings and converted on every get and set.
      get => patient.BirthDate.FromISO8601String();
      set {
        patient.BirthDate = value.ToISO8601String();
        OnPropertyChanged("BirthDate");
      }
    }

    public DateTime ExpectedBirthDate {
      get => patient.ExpectedBirthDate.FromISO8601String();
      set {
        patient.ExpectedBirthDate = value.ToISO8601String();
        OnPropertyChanged("ExpectedBirthDate");
      }
    }

    /// <summary>
    /// Gender types used in the ATLAS database.
    /// Stored as integers.
    /// </summary>
    public Gender Gender {
      get {
        // The entity stores 0 for female and 1 for male; null or any other number reads as
        // Unknown.
        switch (patient.Gender) {
          case 0:
            return Gender.Female;
          case 1:
            return Gender.Male;
          default:
            return Gender.Unknown;
        }
      }
      set {
        // Unknown writes null and Male writes 1; any other value writes 0, so setting Female
        // stores 0 and reads back as Female.
        switch (value) {
          case Gender.Unknown:
            patient.Gender = null;
            break;
          case Gender.Male:
            patient.Gender = 1;
            break;
          default:
            patient.Gender = 0;
            break;
        }

        OnPropertyChanged("Gender");
      }
    }

    public string FirstName {
      get => patient.FirstName;
      set {
        patient.FirstName = value;
        OnPropertyChanged("FirstName");
      }
    }

    public string Middlename {
      get => middlename;
      set {
        middlename = value;
        OnPropertyChanged("Middlename");
      }
    }

    public string LastName {
      get => patient.LastName;
      set {
        patient.LastName = value;
        OnPropertyChanged("LastName");
      }
    }

    #region Address

    public string Address {
      get => patient.Address;
      set {
        patient.Address = value;
        OnPropertyChanged("Address");
      }
    }

    public string Address2 {
      get => patient.Address2;
      set {
        patient.Address2 = value;
        OnPropertyChanged("Address2");
      }
    }

    public string Address3 {
      get => address3;
      set {
        address3 = value;
        OnPropertyChanged("Address3");
      }
    }

    public string City {
      get => patient.City;
      set {
        patient.City = value;
        OnPropertyChanged("City");
      }
    }

    public string ZipCode {
      get => patient.ZipCode;
      set {
        patient.ZipCode = value;
        OnPropertyChanged("ZipCode");
      }
    }

    public string County {
      get => patient.County;
      set {
        patient.County = value;
        OnPropertyChanged("County");
      }
    }

    /// <summary>
    /// Datetime of patient creation.
    /// </summary>
    public DateTime CreateDate {
      get => patient.CreateDate.FromISO8601String();
      set {
        patient.CreateDate = value.ToISO8601String();
        OnPropertyChanged("CreateDate");
      }
    }

    public string Physician {
      get => patient.Physician;
      set {
        patient.Physician = value;
        OnPropertyChanged("Physician");
      }
    }

    public string Mobile {
      get => patient.Mobile;
      set {
        patient.Mobile = value;
        OnPropertyChanged("Mobile");
      }
    }

    public string Phone {
      get => patient.Telephone;
      set {
        patient.Telephone = value;
        OnPropertyChanged("Phone");
      }
    }

    public string Email {
      get => patient.Email;
      set {
        patient.Email = value;
        OnPropertyChanged("Email");
      }
    }

    public string Insurer {
      get => patient.Insurer;
      set {
        patient.Insurer = value;
        OnPropertyChanged("Insurer");
      }
    }

    public string InsuranceNumber {
      get => patient.InsuranceNumber;
      set {
        patient.InsuranceNumber = value;
        OnPropertyChanged("InsuranceNumber");
      }
    }

    public bool IsInsured {
      // A null in the entity reads as false.
      get => patient.IsInsured.HasValue ? patient.IsInsured.Value : false;
      set {
        patient.IsInsured = value;
        OnPropertyChanged("IsInsured");
      }
    }


    public string ReferredBy {
      get => patient.ReferredBy;
      set {
        patient.ReferredBy = value;
        OnPropertyChanged("ReferredBy");
      }
    }

    public string Initials {
      get => patient.Initials;
      set {
        patient.Initials = value;
        OnPropertyChanged("Initials");
      }
    }

    public string Municipal {
      get => patient.Municipal;
      set {
        patient.Municipal = value;
        OnPropertyChanged("Municipal");
      }
    }

    public string State {
      get => patient.State;
      set {
        patient.State = value;
        OnPropertyChanged("State");
      }
    }

    /// <summary>
    /// LCID
    /// </summary>
    public int CountryId {
      // A null CountryId reads as 0.
      get => patient.CountryId.GetValueOrDefault();
      set {
        patient.CountryId = value;
        OnPropertyChanged("CountryId");
      }
    }

    /// <summary>
    /// Native country name.
    /// </summary>
    public string Country => CountryId.CountryFromLcid();

    #endregion

    public string Fax {
      get => patient.Fax;
      set {
        patient.Fax = value;
        OnPropertyChanged("Fax");
      }
    }

    /// <summary>
    /// Datetime of last patient update.
    /// </summary>
    public DateTime UpdateDate {
      get => patient.UpdateDate.FromISO8601String();
      set {
        patient.UpdateDate = value.ToISO8601String();
        OnPropertyChanged("UpdateDate");
      }
    }

    /// <summary>
    /// First name of the mother of the patient.
    /// </summary>
    public string MothersName {
      get => patient.MothersName;
      set {
        patient.MothersName = value;
        OnPropertyChanged("MothersName");
      }
    }

    /// <summary>
    /// Occupation of patient.
    /// </summary>
    public string Occupation {
      get => patient.Occupation;
      set {
        patient.Occupation = value;
        OnPropertyChanged("Occupation");
      }
    }

    /// <summary>
    /// Remarks on patient.
    /// </summary>
    public string Remarks {
      get => patient.Remarks;
      set {
        patient.Remarks = value;
        OnPropertyChanged("Remarks");
      }
    }

    /// <summary>
    /// Billing number of patient on invoice
    /// </summary>
    public string BillingNumber {
      get => patient.BillingNumber;
      set {
        patient.BillingNumber = value;
        OnPropertyChanged("BillingNumber");
      }
    }

    /// <summary>
    /// Patient xml information.
    /// </summary>
    public string XmlInfo {
      get => patient.XmlInfo;
      set {
        patient.XmlInfo = value;
        OnPropertyChanged("XmlInfo");
      }
    }

    /// <summary>
    /// Is this patient imported from a backup server.
    /// </summary>
    public bool IsImported {
      get => patient.IsImported.HasValue ? patient.IsImported.Value : false;
      set {
        patient.IsImported = value;
        OnPropertyChanged("IsImported");
      }
    }


    public string ImportSource {
      get => patient.ImportSource;
      set {
        patient.ImportSource = value;
        OnPropertyChanged("ImportSource");
      }
    }


    public string Salutation {
      get => salutation;
      set {
        salutation = value;
        OnPropertyChanged("Salutation");
      }
    }

    public string Title {
      get => title;
      set {
        title = value;
        OnPropertyChanged("Title");
      }
    }

    /// <summary>
    /// Other string category.
    /// </summary>
    public string Other1 {
      get => patient.Category1;
      set {
        patient.Category1 = value;
        OnPropertyChanged("Other1");
      }
    }

    /// <summary>
    /// Other string category.
    /// </summary>
    public string Other2 {
      get => patient.Category2;
      set {
        patient.Category2 = value;
        OnPropertyChanged("Other2");
      }
    }


    public IImage Image {
      get {
        // The wrapper is cached after the first read, and it is rebuilt only by OnPatientChanged.
        if (file != null) {
          return file;
        }

        // Looks up the file entity by the patient's ImageId; if none is found, image is null, and
        // the wrapper is still built with the default avatar resource.
        image = AtlasDatabase.Adapter.Entities.File.Where(f => f.Id == patient.ImageId).FirstOrDefault();
        file = new File(image, Resources.avatar_male_light_on_gray_96x96);
        return file;
      }
      set => throw new NotSupportedException();
    }


    /// <summary>
    /// Clinic containing the patient.
    /// </summary>
    public IClinic Clinic {
      get {
        // Cached after the first successful read.
        if (clinic != null) {
          return clinic;
        }

        // Any error while loading the navigation property is swallowed; the code then falls back
        // to the adapter's current clinic when patient.Clinic is still null.
        try {
          AtlasDatabase.Adapter.Entities.LoadProperty(patient, "Clinic");
        }
        catch { }

        return clinic = patient.Clinic == null
                          ? new Clinic(AtlasDatabase.Adapter.CurrentClinic)
                          : new Clinic(patient.Clinic);
      }
    }

    /// <summary>
    /// Enumerable containing patients sessions.
    /// Loaded from the server on first access when the patient is already saved.
    /// </summary>
    public IEnumerable<ISession> Sessions {
      get {
        // Once loaded, only sessions whose IsSaved is true are returned, so sessions added by
        // GetInstance stay out of this view until they are saved.
        if (sessions != null) {
          return sessions.Where(s => s.IsSaved);
        }

        // Only a saved patient has sessions on the server; a new patient starts with an empty
        // collection, which later sessions are added to.
        if (IsSaved) {
          AtlasDatabase.Adapter.Entities.TryLoadProperty(patient, "Sessions");
          sessions = new ObservableCollection<Session>(
                                                       patient.Sessions
                                                              .Select(s => new Session(s))
                                                              .ToList()
                                                      );
        }
        else {
          sessions = new ObservableCollection<Session>();
        }

        return sessions;
      }
    }

    private ISession selectedSession;

    public ISession SelectedSession {
      get => selectedSession;
      set {
        selectedSession = value;
        OnPropertyChanged("SelectedSession");
      }
    }


    public Patient() {
      PropertyNames = new[] {"EditAllowed"};
      IsSaved = false;
      // ClinicId is null when the adapter has no current clinic.
      patient = new DataService.Patient {
                                          ClinicId = AtlasDatabase.Adapter.CurrentClinic?.Id
                                        };
      // Defaults the country to the one for the current culture's LCID, converted by GeoId().
      CountryId = CultureInfo.CurrentCulture.LCID.GeoId();
      // CreateDate and UpdateDate get the same timestamp.
      CreateDate = UpdateDate = DateTime.Now;

      UniqueId = Guid.NewGuid();

      // Refresh when data changes, regardless of the source. 
      // The source can be from this client or from any other client in the cluster.
      // If no patient instance is used to save a different client,
      // filtering of queries will not be updated and no refresh will be possible.
      AtlasDatabase.Adapter.DataChanged += AdapterOnDataChanged;
    }

    /// <summary>
    /// The chained constructor sets up defaults, a new UniqueId and the DataChanged subscription on
    /// a placeholder entity; replacing patient below discards those values, so the loaded entity's
    /// own values stand.
    /// </summary>
    public Patient(DataService.Patient patient) : this() {
      IsSaved = true; // Loaded from DB, earlier instantiated as false. Now set to saved.
      // Sessions are in the database.

      this.patient = patient; // Overwrite patient settings.
      // Left null so that the first read of Sessions loads them from the server.
      sessions = null;

      SetSelectedSession();
    }

    #endregion

    #region IPatient.Delete

    public void Delete() {
      // The permission check comes first, so nothing is marked for deletion without delete rights.
      if (!AtlasDatabase.Permissions.HasDelete(PermissionObject.Patient)) {
        throw new DatabasePermissionException("No permissions to delete patient.");
      }

      // The deletion is only marked in the adapter context here and is logged at once; no
      // SaveChanges is called in this method.
      AtlasDatabase.Adapter.Entities.DeleteObject(patient);
      AtlasDatabase.Log.Info(Crud.Delete, PermissionObject.Patient, Id, Resources.Info_PatientDeleted);
    }

    #endregion

    #region IPatient.Save

    public void Save(bool isLogging = true) {
      // Update or create permission is asserted before any change is sent, and a failed check
      // throws DatabasePermissionException.
      if (IsSaved) {
        AssertUpdatePermissions();
        SaveExistingPatient(isLogging);
      }
      else {
        AssertCreatePermissions();
        SaveNewPatient(isLogging);
      }

      // Sessions are saved only after the patient, because SaveSessions copies the patient's Id
      // into each new session.
      if (sessions?.Any() == true) {
        SaveSessions(isLogging);
      }
    }

    private void SaveExistingPatient(bool isLogging) {
      AtlasDatabase.Adapter.Entities.UpdateObject(patient);

      if (isLogging) {
        // In this path the log entry is written before SaveChanges is called.
        AtlasDatabase.Log.Info(Crud.Update, PermissionObject.Patient, Id, Resources.Info_PatientUpdated);
      }

      AtlasDatabase.Adapter.Entities.SaveChanges();
    }

    private void SaveNewPatient(bool isLogging) {
      AtlasDatabase.Adapter.Entities.AddToPatient(patient);
      // SaveChanges runs before IsSaved is set and before logging, so a failed save leaves the
      // patient unsaved, and the log uses the Id read after the save.
      AtlasDatabase.Adapter.Entities.SaveChanges();
      IsSaved = true;

      if (isLogging) {
        AtlasDatabase.Log.Info(Crud.Create, PermissionObject.Patient, Id, Resources.Info_PatientCreated);
      }
    }

    private static void AssertUpdatePermissions() {
      if (!AtlasDatabase.Permissions.HasUpdate(PermissionObject.Patient)) {
        throw new DatabasePermissionException("No permissions to update patient.");
      }
    }

    private static void AssertCreatePermissions() {
      if (!AtlasDatabase.Permissions.HasCreate(PermissionObject.Patient)) {
        throw new DatabasePermissionException("No permissions to create patient.");
      }
    }

    #endregion

    #region IPatient.GetInstance

    public T GetInstance<T>() where T : class {
      if (typeof(T) == typeof(ISession)) {
        // The new session is linked to the current Id; if the patient is still unsaved,
        // SaveSessions sets the Id again after the patient is stored.
        var model = new Session();
        model.GetSession.PatientId = Id;
        // Reading Sessions forces the lazy load, so the sessions field is no longer null before
        // Add is called.
        Sessions.Count();
        sessions.Add(model);
        return model as T;
      }

      if (typeof(T) == typeof(ITest)) {
        throw new NotSupportedException("Getting tests at this level is not supported.");
      }

      if (typeof(T) == typeof(IImage)) {
        throw new NotSupportedException("Adding images is not supported.");
      }

      // Any other requested type returns null.
      return default;
    }

    #endregion

    #region Session related actions

    /// <summary>
    /// Sets session according to the current application and current session.
    /// Internal logic depends on order of execution:
    /// CurrentSession is first set to current application
    /// and second when opened from client, to the clicked session.
    /// </summary>
    public void SetSelectedSession() {
      // If a current session exists but belongs to another application, SelectedSession is left
      // unchanged.
      var session = AtlasDatabase.Adapter.CurrentSession;
      if (session?.ApplicationId != null &&
          session.ApplicationId == Guid.Parse(AtlasDatabase.Adapter.Application.Guid)) {
        SelectedSession = new Session(AtlasDatabase.Adapter.CurrentSession);
      }
      else if (session == null) {
        SelectedSession = null;
      }
    }

    #endregion


    protected override void Dispose(bool disposing) {
      // Unsubscribes the handler added in the constructor, so the adapter no longer calls into
      // this instance.
      AtlasDatabase.Adapter.DataChanged -= AdapterOnDataChanged;
      base.Dispose(disposing);
    }

    private void AdapterOnDataChanged(object sender, IHaveChanged data) {
      // The session check runs before the patient check; a single notification can trigger both
      // refreshes.
      if (HasSessionChanged(data)) {
        OnSessionsChanged(data);
      }

      if (HasPatientChanged(data)) {
        OnPatientChanged(data);
      }
    }

    private bool HasPatientChanged(IHaveChanged data) =>
      data.PermissionObjectId == (int) PermissionObject.Patient && data.PatientId == Id && IsSaved;


    private bool HasSessionChanged(IHaveChanged data) =>
      data.PermissionObjectId == (int) PermissionObject.Session && data.PatientId == Id;

    #region Patient

    /// <summary>
    /// Refresh the model when notified
    /// </summary>
    /// <param name="data"></param>
    private void OnPatientChanged(IHaveChanged data) {
      // A delete notification leaves the current entity in place, because there is nothing left to
      // reload.
      if (patient == null || data.Crud == (int) Crud.Delete) {
        return;
      }

      // The old entities are detached first, so the queries below fetch the stored values and do
      // not reuse the tracked copies.
      AtlasDatabase.Adapter.Entities.Detach(patient);

      if (image != null) {
        AtlasDatabase.Adapter.Entities.Detach(image);
      }

      patient = AtlasDatabase.Adapter.Entities.Patient.Where(p => p.Id == Id).FirstOrDefault();
      // If the reload finds no patient, patient is null here and this line dereferences it.
      image = AtlasDatabase.Adapter.Entities.File.Where(f => f.Id == patient.ImageId).FirstOrDefault();
      // Rebuilds the cached image wrapper, so the next Image read returns the refreshed file.
      file = new File(image, Resources.avatar_male_light_on_gray_96x96);
      OnPropertyChanged(string.Empty);
    }

    #endregion

    #region Sessions

    /// <summary>
    /// Refresh session list if anything regarding sessions change when it's already loaded.
    /// If not loaded the DB is refreshed without notifying the server,
    /// because the sessions should be loaded first.
    /// </summary>
    /// <param name="data"></param>
    private void OnSessionsChanged(IHaveChanged data) {
      // Read notifications are ignored while the sessions have not been loaded yet, because there
      // is no list to refresh.
      if (sessions == null && data.Crud == (int) Crud.Read) {
        return;
      }

      // ReloadSessions is handed to the adapter's Refresh together with
      // MergeOption.PreserveChanges.
      AtlasDatabase.Adapter.Entities.Refresh(ReloadSessions, MergeOption.PreserveChanges);

      // ReloadSessions replaces the collection object, so subscribers are told to fetch Sessions
      // again, not to watch the old collection.
      SessionsChanged?.Invoke();
      OnPropertyChanged("Sessions");
    }

    private void SaveSessions(bool isLogging) {
      // Create permission for sessions is required whenever this runs, even if every session is
      // already saved.
      if (!AtlasDatabase.Permissions.HasCreate(PermissionObject.Session)) {
        throw new DatabasePermissionException("No permissions to create session.");
      }

      foreach (var session in sessions) {
        if (session.IsSaved) {
          continue;
        }

        // Sets the patient Id just before saving, so sessions created while the patient was new
        // get the Id assigned by the patient's save.
        session.GetSession.PatientId = Id;
        session.Save(isLogging);
      }
    }


    private void ReloadSessions() {
      var collection = AtlasDatabase.Adapter.Entities.Session
                                    .Where(s => s.PatientId == patient.Id)
                                    .Select(s => new Session(s));
      // Builds a new collection instead of updating the old one, so code still holding the
      // previous collection does not see the reload.
      sessions = new ObservableCollection<Session>(collection);
    }

    #endregion
  }
}
