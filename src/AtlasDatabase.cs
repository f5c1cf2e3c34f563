using System;
using ZALNERO.Atlas.Adapter;

namespace ZALNERO.Database.AtlasDatabase {
  /// <summary>
  /// The back end's link to the ATLAS server, opened by the host before it uses the model.
  /// </summary>
  public static class AtlasDatabase {
    public static AtlasAdapter Adapter { get; private set; }

    public static Permissions Permissions { get; private set; }

    public static Log Log { get; private set; }

    /// <summary>
    /// Open the back end on the ATLAS server at serviceRoot.
    /// </summary>
    public static void Open(Uri serviceRoot) {
      Adapter = new AtlasAdapter(serviceRoot);
      Permissions = new Permissions();
      Log = new Log();
    }
  }
}
