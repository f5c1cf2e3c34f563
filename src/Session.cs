/*
 * Wraps one ATLAS session entity and stores it. Save adds the entity the first time and updates it
 * after that, checking the signed-in user's right first and writing a log entry. IsSaved picks the
 * path; it starts true only when an existing entity is passed in.
 */
using SELDAVEX.Common.DatabaseInterface;
using ZALNERO.Atlas.Interface;
using ZALNERO.Database.AtlasDatabase.Properties;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace ZALNERO.Database.AtlasDatabase {
  /// <summary>
  /// Session class linked to ATLAS EntitySession database table.
  /// </summary>
  public class Session : EternalMarshalByRefObject, ISession {
    private readonly DataService.Session session;

    public Session() {
      session = new DataService.Session();
    }

    public Session(DataService.Session session) {
      this.session = session;
      // An entity passed in is taken as already stored, so its first Save updates it.
      IsSaved = true;
    }

    public DataService.Session GetSession => session;

    public bool IsSaved { get; private set; }

    public int Id => session.Id;

    public void Save(bool isLogging = true) {
      if (IsSaved) {
        // The right is checked before anything is queued, so a refusal leaves the context
        // unchanged.
        if (!AtlasDatabase.Permissions.HasUpdate(PermissionObject.Session)) {
          throw new DatabasePermissionException("No permissions to update session.");
        }

        AtlasDatabase.Adapter.Entities.UpdateObject(session);

        if (isLogging) {
          AtlasDatabase.Log.Info(Crud.Update, PermissionObject.Session, Id, Resources.Info_SessionUpdated);
        }

        AtlasDatabase.Adapter.Entities.SaveChanges();
      }
      else {
        if (!AtlasDatabase.Permissions.HasCreate(PermissionObject.Session)) {
          throw new DatabasePermissionException("No permissions to create session.");
        }

        AtlasDatabase.Adapter.Entities.AddToSession(session);
        AtlasDatabase.Adapter.Entities.SaveChanges();
        IsSaved = true;

        // Logged after SaveChanges because the server assigns the Id then; before that, Id is
        // still 0.
        if (isLogging) {
          AtlasDatabase.Log.Info(Crud.Create, PermissionObject.Session, Id, Resources.Info_SessionCreated);
        }
      }
    }
  }
}
