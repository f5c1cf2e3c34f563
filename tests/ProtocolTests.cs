/*
 * Checks that a Protocol wraps a session record: its setters write through to the record and raise
 * PropertyChanged, the values survive a save and reload, and a fresh record reads as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZALNERO.Database.AtlasDatabase;
using DataService = ZALNERO.Atlas.Adapter.DataService;

namespace Tests {
  public class ProtocolTests : AtlasTest {
    [Fact]
    public void ProtocolReadsAndWritesTheSession() {
      var session = new Session();
      var protocol = new Protocol(session.GetSession);
      var changed = new List<string>();
      protocol.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
      var module = Guid.NewGuid();
      var application = Guid.NewGuid();

      protocol.ModuleId = module;
      protocol.ApplicationId = application;
      protocol.Name = "Balance";
      // The bytes are the UTF-8 form of a non-ASCII character, so the next assertion shows
      // Settings is decoded as UTF-8 into the record's string.
      protocol.Settings = Encoding.UTF8.GetBytes("<é/>");
      Assert.Equal("<é/>", session.GetSession.Settings);
      Assert.Equal(new[] {"ModuleId", "ApplicationId", "Name", "Settings"}, changed);

      session.Save();
      // The record is detached so the query below reads back what was saved, not the object still
      // held in memory.
      Entities.Detach(session.GetSession);
      var stored = new Protocol(Entities.Session.Where(s => s.Id == session.Id).First());
      Assert.Equal(new object[] {module, application, "Balance"}, new object[] {stored.ModuleId, stored.ApplicationId, stored.Name});
      Assert.Equal(Encoding.UTF8.GetBytes("<é/>"), stored.Settings);

      var empty = new Protocol(new DataService.Session());
      Assert.Equal(Guid.Empty, empty.ModuleId);
      Assert.Null(empty.Settings);
    }
  }
}
