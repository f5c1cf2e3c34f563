using SELDAVEX.Common.DatabaseInterface;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace ZALNERO.Database.AtlasDatabase {
  /// <summary>
  /// Clinic linked to the ATLAS clinic table.
  /// </summary>
  public class Clinic : EternalMarshalByRefObject, IClinic {
    private readonly DataService.Clinic clinic;

    public Clinic(DataService.Clinic clinic) {
      this.clinic = clinic;
    }

    public int Id => clinic.Id;

    public string Name => clinic.Name;
  }
}
