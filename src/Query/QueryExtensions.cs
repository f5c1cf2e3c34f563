using System;
using System.Data.Services.Client;

namespace ZALNERO.Database.AtlasDatabase.Query {
  /// <summary>
  /// Loading helpers on the data service context.
  /// </summary>
  public static class QueryExtensions {
    /// <summary>
    /// Load a navigation property; false when it cannot be loaded.
    /// </summary>
    public static bool TryLoadProperty(this DataServiceContext context, object entity, string propertyName) {
      try {
        context.LoadProperty(entity, propertyName);
        return true;
      }
      catch (InvalidOperationException) {
        return false;
      }
    }

    /// <summary>
    /// Run reload under mergeOption, then put the context's merge option back.
    /// </summary>
    public static void Refresh(this DataServiceContext context, Action reload, MergeOption mergeOption) {
      var previous = context.MergeOption;
      context.MergeOption = mergeOption;
      try {
        reload();
      }
      finally {
        context.MergeOption = previous;
      }
    }
  }
}
