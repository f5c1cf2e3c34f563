using SELDAVEX.Common.DatabaseInterface;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace ZALNERO.Database.AtlasDatabase {
  /// <summary>
  /// Image stored in the ATLAS file table, or the fallback image when there is no file.
  /// </summary>
  public class File : EternalMarshalByRefObject, IImage {
    public File(DataService.File file, byte[] fallback) {
      Data = file != null ? file.Data : fallback;
    }

    public byte[] Data { get; }
  }
}
