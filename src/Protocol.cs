/*
 * Wraps a data-service session entity as an IProtocol, passing the module, application, name and
 * settings through to the entity and raising PropertyChanged on each write. The
 * property-collection members expose nothing: the indexer reads null, PropertyExists is always
 * false, and UniqueId is always Guid.Empty and ignores writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SELDAVEX.Common.DatabaseInterface;
using ZALNERO.Database.AtlasDatabase.Annotations;
using DataService = ZALNERO.Atlas.Adapter.DataService;

#pragma warning disable 1591

namespace ZALNERO.Database.AtlasDatabase {
  /// <summary>
  /// Session class linked to ATLAS EntitySession database table.
  /// ATLAS database sessions contain applications and are used for access control.
  /// To work with the IProtocol interface, Protocol wraps the ATLAS data model.
  /// </summary>
  public class Protocol : EternalMarshalByRefObject, IProtocol, IPropertyCollection, INotifyPropertyChanged {
    private readonly DataService.Session session;


    #region INotifyPropertyChanged

    public IEnumerable<string> PropertyNames { get; private set; }

    public object this[string propertyName] {
      get =>
        default;
      set { }
    }

    public bool PropertyExists(string propertyName) =>
      false;

    public Type GetPropertyType(string propertyName) =>
      default;

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion


    public Guid UniqueId {
      get => Guid.Empty;
      set { }
    }

    public Guid ModuleId {
      // A null entity value reads as Guid.Empty, while the setter stores whatever Guid is given,
      // including Guid.Empty.
      get => session.ModuleId ?? Guid.Empty;
      set {
        session.ModuleId = value;
        OnPropertyChanged("ModuleId");
      }
    }

    public Guid ApplicationId {
      get => session.ApplicationId ?? Guid.Empty;
      set {
        session.ApplicationId = value;
        OnPropertyChanged("ApplicationId");
      }
    }

    public string Name {
      get => session.Name;
      set {
        session.Name = value;
        OnPropertyChanged("Name");
      }
    }

    public byte[] Settings {
      // The entity keeps settings as a string, which is converted to and from UTF-8 bytes on each
      // access.
      get => session.Settings.ToByteArrayUTF8();
      set {
        session.Settings = value.ToStringFromUTF8();
        OnPropertyChanged("Settings");
      }
    }

    public Protocol(DataService.Session session) {
      this.session = session;
    }
  }
}
