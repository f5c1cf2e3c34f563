// Stand-in for the ATLAS adapter ZALNERO.Atlas.Adapter: the adapter on an ATLAS server, the signed-in
// user's rights (a sign-in stand-in: every right is granted unless a test's own call denies it) and
// the log, which writes each entry as one line to standard output.
using System;
using System.Collections.Generic;
using ZALNERO.Atlas.Interface;

namespace ZALNERO.Atlas.Adapter {
  public class AtlasAdapter {
    public AtlasAdapter(Uri serviceRoot) {
      Entities = new DataService.Entities(serviceRoot);
    }

    public DataService.Entities Entities { get; }

    public DataService.Clinic CurrentClinic { get; set; }

    public DataService.Session CurrentSession { get; set; }

    public DataService.Application Application { get; set; }

    /// <summary>
    /// Raised after each save, once for every Patient or Session that it created, updated or deleted.
    /// </summary>
    public event EventHandler<IHaveChanged> DataChanged {
      add => Entities.Changed += value;
      remove => Entities.Changed -= value;
    }
  }

  public class Permissions {
    private readonly HashSet<(Crud, PermissionObject)> denied = new HashSet<(Crud, PermissionObject)>();

    public void Deny(Crud crud, PermissionObject permissionObject) => denied.Add((crud, permissionObject));

    public bool HasCreate(PermissionObject permissionObject) => !denied.Contains((Crud.Create, permissionObject));

    public bool HasUpdate(PermissionObject permissionObject) => !denied.Contains((Crud.Update, permissionObject));

    public bool HasDelete(PermissionObject permissionObject) => !denied.Contains((Crud.Delete, permissionObject));
  }

  public class Log {
    public void Info(Crud crud, PermissionObject permissionObject, int id, string message) =>
      Console.WriteLine($"{crud} {permissionObject} {id}: {message}");
  }
}
