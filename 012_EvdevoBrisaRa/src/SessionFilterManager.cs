/*
 * Keeps an in-memory DataTable of sessions, one row per session with the Session object in the
 * first column, and answers ADO.NET row-filter queries over it. Callers add, refresh, remove or
 * clear rows. Queries for a filter string go through a per-filter cached DataView whose
 * ListChanged events drop derived arrays and stamp version numbers from the supplied callback, so
 * callers can tell when a set or a member changed. A separate four-table DataSet holds one
 * session, connection and event at a time, joined by dummy relations, so event-trigger filters can
 * test all three together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evdevo.BrisaRa
{
  public class SessionFilterManager
  {
    /// <summary>
    /// Column 0 holds the Session object, then one column per session definition, then the computed
    /// FullText column.
    /// </summary>
    DataTable sessionTable;
    DataColumn sessionObjectColumn;
    ColumnDefinition[] sessionColumnDefinitions;
    ColumnDefinition[] connectionColumnDefinitions;
    ColumnDefinition[] eventColumnDefinitions;
    /// <summary>
    /// Keyed by the exact filter text, so two spellings of the same filter get separate entries.
    /// </summary>
    Dictionary<string, SessionCacheEntry> sessionCache;
    /// <summary>
    /// Built on first event use; tables 0 to 3 are root, session, connection and event, each with
    /// exactly one row.
    /// </summary>
    DataSet eventTriggerDataSet;
    Dictionary<string, DataView> eventTriggerDataViewCache;
    /// <summary>
    /// Supplies the version stamped on cache entries when they are created and whenever their view
    /// changes.
    /// </summary>
    Func<long> getVersionCallback;
    Regex variableExpression;
    ObjectFormatter objectFormatter;

    public SessionFilterManager(Func<long> getVersionCallback)
    {
      // Only definitions with CanSetValueToObject are kept, followed by five columns computed from
      // the Session object. The same array fills the session table, the event data set and
      // FormatString, so its order fixes the column order in each.
      this.sessionColumnDefinitions =
        SessionDatabaseManager.SessionTable.ColumnDefinitions.Where(cd => cd.CanSetValueToObject).Concat(
        new ColumnDefinition[]
        {
         new ColumnDefinition<int, Session>("HostConnectedCount", s => s.ActiveConnections.Count(ac => ac.ProcessType == ProcessType.Host)),
         new ColumnDefinition<int, Session>("GuestConnectedCount", s => s.ActiveConnections.Count(ac => ac.ProcessType == ProcessType.Guest)),
         new ColumnDefinition<string, Session>("GuestClientVersion", s => s.GuestClientVersion.ToShortString()),
         new ColumnDefinition<string, Session>("GuestNetworkAddress", s => s.GuestNetworkAddress.ToString()),
         new ColumnDefinition<string, Session>("Notes", s => s.Notes),
        }).ToArray();
      this.connectionColumnDefinitions = SessionDatabaseManager.SessionConnectionTable.ColumnDefinitions.Where(cd => cd.CanSetValueToObject).Append(new ColumnDefinition<DateTime, SessionActiveConnection>("ConnectedTime", c => c.ConnectedTime)).ToArray();
      this.eventColumnDefinitions = SessionDatabaseManager.AllSessionEventColumnDefinitions.Where(cd => cd.CanSetValueToObject).ToArray();

      this.sessionTable = new DataTable();
      this.sessionObjectColumn = this.sessionTable.Columns.Add("SessionObject", typeof(Session));
      this.sessionColumnDefinitions.ForEach(cd => this.sessionTable.Columns.Add(cd.ColumnName, cd.GetUserDataType()));
      // FullText is an expression column joining every string column with '+', for example
      // Name+Notes for two string columns, so QuerySessions can search all text with one LIKE. It
      // is added after the definition columns so that all of them are included.
      this.sessionTable.Columns.Add("FullText", typeof(string), this.sessionTable.Columns.OfType<DataColumn>().Where(cd => cd.DataType == typeof(string)).Select(cd => cd.ColumnName).Join("+"));
      // Rows.Find in RemoveSession, RefreshSession and TryGetSession depends on this key, so a
      // SessionID column must be among the definitions.
      this.sessionTable.PrimaryKey = new DataColumn[] { this.sessionTable.Columns["SessionID"] };

      this.sessionCache = new Dictionary<string, SessionCacheEntry>();
      this.getVersionCallback = getVersionCallback;
      // Variable names are upper-case letters and underscores only, and matching is
      // case-sensitive: '$HOST_NAME' yields HOST_NAME, while '$host' is left untouched.
      this.variableExpression = new Regex(@"\$([A-Z_]+)");
      this.objectFormatter = new ObjectFormatter();
    }

    /// <summary>
    /// Row edits make cached DataViews re-evaluate their filters. If one throws EvaluateException,
    /// every cached view is disposed and the cache emptied, so later queries rebuild their entries
    /// from scratch and the error does not escape.
    /// </summary>
    void RunAndHandleEvaluateException(Proc proc)
    {
      try
      {
        proc();
      }
      catch (EvaluateException)
      {
        foreach (var value in this.sessionCache.Values)
          value.DataView.DisposeQuietly();
        this.sessionCache.Clear();
      }
    }

    public void ClearSessions()
    {
      RunAndHandleEvaluateException(delegate { this.sessionTable.Rows.Clear(); });
    }

    public void AddSession(Session session)
    {
      RunAndHandleEvaluateException(delegate
      {
        // Values follow column order: the Session object first, then each definition's value.
        // FullText is left out because it is computed.
        object[] rowValues =
          this.GetColumnValues(session, this.sessionColumnDefinitions)
            .Prepend((object)session)
            .ToArray();
        this.sessionTable.Rows.Add(rowValues);
      });
    }

    public void RemoveSession(Guid sessionID)
    {
      RunAndHandleEvaluateException(delegate
      {
        var sessionRow = this.sessionTable.Rows.Find(sessionID).AssertNonNull();
        this.sessionTable.Rows.Remove(sessionRow);
      });
    }

    public void RefreshSession(Session session)
    {
      RunAndHandleEvaluateException(delegate
      {
        var sessionRow = this.sessionTable.Rows.Find(session.SessionID).AssertNonNull();
        // Assigning ItemArray updates the existing row in place, so cached views raise ListChanged
        // and their entries take new versions.
        sessionRow.ItemArray =
          this.GetColumnValues(session, this.sessionColumnDefinitions)
          .Prepend(session)
          .ToArray();
      });
    }

    /// <summary>
    /// The ID set is built from the cached view on first use and reused until a row enters or
    /// leaves the view.
    /// </summary>
    public bool IsSessionInFilter(string sessionFilter, Guid sessionID)
    {
      var cacheEntry = GetSessionCacheEntry(sessionFilter);
      EnsureSessionIDs(cacheEntry);

      return cacheEntry.SessionIDs.Contains(sessionID);
    }

    public Session TryGetSession(Guid sessionID)
    {
      var sessionRow = this.sessionTable.Rows.Find(sessionID);
      return sessionRow.SafeNav(row => (Session)row[this.sessionObjectColumn]);
    }

    public Session[] QuerySessions(string sessionFilter, string additionalFilter)
    {
      // The extra text is escaped for LIKE and wrapped in %, so 'ab' matches any row whose
      // FullText contains ab. This path bypasses the cache, builds the result on every call
      // ordered by Name, and a malformed filter raises from DataTable.Select.
      var combinedSessionFilter = sessionFilter;
      if (!String.IsNullOrEmpty(additionalFilter))
        combinedSessionFilter = sessionFilter.AddExpressionToFilter("AND", "FullText", "LIKE", "%" + additionalFilter.EscapeLikeOperatorValue() + "%");

      var sessions =
        from row in this.sessionTable.Select(combinedSessionFilter, "Name")
        select (Session)row[this.sessionObjectColumn];

      return sessions.ToArray();
    }

    /// <summary>
    /// Returns the view's row count together with the entry's two version stamps, which callers can
    /// compare with earlier values to see whether the set or one of its sessions changed.
    /// </summary>
    public int QueryCacheSessionCount(string sessionFilter, out long lastSetAlteredVersion, out long lastSessionAlteredVersion)
    {
      var cacheEntry = GetSessionCacheEntry(sessionFilter);

      lastSetAlteredVersion = cacheEntry.LastSetAlteredVersion;
      lastSessionAlteredVersion = cacheEntry.LastSessionAlteredVersion;
      return cacheEntry.DataView.SafeNav(dv => dv.Count);
    }

    /// <summary>
    /// The array is ordered by Name and is shared with callers until the next change to the view
    /// clears it.
    /// </summary>
    public Session[] QueryCacheSessions(string sessionFilter)
    {
      var cacheEntry = GetSessionCacheEntry(sessionFilter);
      EnsureSessions(cacheEntry);

      return cacheEntry.Sessions;
    }

    /// <summary>
    /// Tables 1 to 3 take the values of the session, connection and event, and a null object still
    /// gives one value per column. Each array is one value shorter than the table, so the trailing
    /// RelationDummy keeps its linking value. The root row is written last with a fresh Guid, a
    /// change that makes views on table 0 check their filters against the new parent values.
    /// </summary>
    public void SetCurrentSessionEvent(Session session, SessionActiveConnection sessionConnection, SessionEvent sessionEvent)
    {
      EnsureEventTriggerDataSet();
      this.eventTriggerDataSet.Tables[1].Rows[0].ItemArray = GetColumnValues(session, this.sessionColumnDefinitions).ToArray();
      this.eventTriggerDataSet.Tables[2].Rows[0].ItemArray = GetColumnValues(sessionConnection, this.connectionColumnDefinitions).ToArray();
      this.eventTriggerDataSet.Tables[3].Rows[0].ItemArray = GetColumnValues(sessionEvent, this.eventColumnDefinitions).ToArray();

      this.eventTriggerDataSet.Tables[0].Rows[0].ItemArray = new object[] { Guid.NewGuid() };
    }

    /// <summary>
    /// Each distinct filter gets one DataView over the root table, cached by its text. A filter
    /// that cannot be built is cached as null and from then on yields false without another
    /// attempt. A match means the single root row passes the filter.
    /// </summary>
    public bool DoesCurrentSessionEventMatchFilter(string eventFilter)
    {
      EnsureEventTriggerDataSet();

      if (this.eventTriggerDataViewCache == null)
        this.eventTriggerDataViewCache = new Dictionary<string, DataView>();

      DataView dataView = null;
      if (!this.eventTriggerDataViewCache.TryGetValue(eventFilter, out dataView))
      {
        try
        {
          // Example: 'Session.Notes LIKE '%x%'' becomes 'Parent(Session).Notes LIKE '%x%'', which
          // reads the column from the session row through the relation.
          string realEventFilter = ReplaceParentRelationshipFilter(this.eventTriggerDataSet.Tables[0], eventFilter);
          dataView = new DataView(this.eventTriggerDataSet.Tables[0], realEventFilter, null, DataViewRowState.CurrentRows);
        }
        catch
        {
        }
        this.eventTriggerDataViewCache.Add(eventFilter, dataView);
      }

      return dataView != null && dataView.Count > 0;
    }

    void EnsureEventTriggerDataSet()
    {
      if (this.eventTriggerDataSet == null)
      {
        this.eventTriggerDataSet = new DataSet();

        // This order fixes the table indexes that SetCurrentSessionEvent writes to: 0 root, 1
        // session, 2 connection, 3 event.
        var cdss = new ColumnDefinition[][]
        {
          new[] { new ColumnDefinition("ColumnDummy", typeof(Guid)) },
          this.sessionColumnDefinitions,
          this.connectionColumnDefinitions,
          this.eventColumnDefinitions,
        };
        foreach (var cds in cdss)
        {
          var table = this.eventTriggerDataSet.Tables.Add();
          cds.ForEach(cd => table.Columns.Add(cd.ColumnName, cd.GetUserDataType()));
          // Every table ends with a RelationDummy column holding the same constant in its one row,
          // and that shared value is what joins the rows.
          table.Columns.Add("RelationDummy");
          var row = table.NewRow();
          row["RelationDummy"] = "RelationDummyValue";
          table.Rows.Add(row);
        }

        // The last column of each table is its RelationDummy. The three relations make tables 1 to
        // 3 parents of the root, so the root row has exactly one parent through each of Session,
        // Connection and Event.
        var rootSessionIDColumn = this.eventTriggerDataSet.Tables[0].Columns.OfType<DataColumn>().Last();
        this.eventTriggerDataSet.Relations.Add("Session", this.eventTriggerDataSet.Tables[1].Columns.OfType<DataColumn>().Last(), rootSessionIDColumn);
        this.eventTriggerDataSet.Relations.Add("Connection", this.eventTriggerDataSet.Tables[2].Columns.OfType<DataColumn>().Last(), rootSessionIDColumn);
        this.eventTriggerDataSet.Relations.Add("Event", this.eventTriggerDataSet.Tables[3].Columns.OfType<DataColumn>().Last(), rootSessionIDColumn);
      }
    }

    /// <summary>
    /// Regex.Replace visits matches left to right. Example: 'A=$X AND B=$YY' with baseOffset 10,
    /// where X becomes the five characters 'abc' including quotes. X is reported at 12 and the
    /// difference becomes 3, and YY, at index 11 in the original, is reported at 24, its position
    /// in the new text plus 10.
    /// </summary>
    public string ReplaceVariablesInFilter(string filter, int baseOffset, Func<string, int, string> replacer)
    {
      int characterCountDifference = 0;
      // The offset passed to the replacer is shifted by the length changes of all previous
      // replacements. A null result keeps the original "$NAME" text.
      return this.variableExpression.Replace(filter, m => {
        var result = replacer(m.Groups[1].Value, baseOffset + m.Index + characterCountDifference) ?? m.Groups[0].Value;
        characterCountDifference += result.Length - m.Length;
        return result;
      });
    }

    /// <summary>
    /// True when at least one $NAME in the filter appears in variableNames, compared
    /// case-sensitively; no names or no variables give false.
    /// </summary>
    public bool ContainsVariableInFilter(string filter, params string[] variableNames)
    {
      return
        (
        from Match m in this.variableExpression.Matches(filter)
        select variableNames.Contains(m.Groups[1].Value)
        ).Any(b => b);
    }

    /// <summary>
    /// Hands the ObjectFormatter three named sources, each paired with the same column definitions
    /// used for the session table and the event data set.
    /// </summary>
    public string FormatString(string format, Session session, SessionActiveConnection sessionConnection, SessionEvent sessionEvent)
    {
      return
        this.objectFormatter.FormatString
        (
          format,
          Tuple.Create<string, object, ColumnDefinition[]>("Event", sessionEvent, this.eventColumnDefinitions),
          Tuple.Create<string, object, ColumnDefinition[]>("Connection", sessionConnection, this.connectionColumnDefinitions),
          Tuple.Create<string, object, ColumnDefinition[]>("Session", session, this.sessionColumnDefinitions)
        );
    }

    /// <summary>
    /// Rewrites each relation prefix into Parent(...) syntax by plain text replacement over the
    /// whole filter, once per parent relation of the table.
    /// </summary>
    string ReplaceParentRelationshipFilter(DataTable table, string filter)
    {
      foreach (DataRelation relation in table.ParentRelations)
        filter = filter.Replace(relation.RelationName + ".", "Parent(" + relation.RelationName + ").");
      return filter;
    }

    /// <summary>
    /// Column 0 of each view row is the Session object. A null view, left by a filter that failed
    /// to build, yields an empty array.
    /// </summary>
    void EnsureSessions(SessionCacheEntry cacheEntry)
    {
      if (cacheEntry.Sessions == null)
      {
        cacheEntry.Sessions =
          (cacheEntry.DataView == null ? new Session[0] : cacheEntry.DataView.Cast2<DataRowView>().Select(drv => (Session)drv[0])).ToArray();
      }
    }

    /// <summary>
    /// Builds on the Sessions array, so both come from the same view state.
    /// </summary>
    void EnsureSessionIDs(SessionCacheEntry cacheEntry)
    {
      if (cacheEntry.SessionIDs == null)
      {
        EnsureSessions(cacheEntry);
        cacheEntry.SessionIDs = new HashSet<Guid>(cacheEntry.Sessions.Select(s => s.SessionID));
      }
    }

    /// <summary>
    /// A new entry stamps both versions with the current value. Its ListChanged handler drops
    /// Sessions on every change, and ItemChanged stamps the session version. ItemAdded, ItemDeleted
    /// and Reset drop SessionIDs and stamp the set version, while ItemMoved, a reorder by Name,
    /// stamps only the set version.
    /// </summary>
    SessionCacheEntry GetSessionCacheEntry(string sessionFilter)
    {
      SessionCacheEntry cacheEntry = null;
      if (!this.sessionCache.TryGetValue(sessionFilter, out cacheEntry))
      {
        cacheEntry = new SessionCacheEntry();
        cacheEntry.LastSetAlteredVersion = cacheEntry.LastSessionAlteredVersion = this.getVersionCallback();

        // If the filter is invalid, the exception is traced and the entry is still stored with a
        // null view. That filter then yields no sessions until the cache is cleared.
        try
        {
          cacheEntry.DataView = new DataView(this.sessionTable, sessionFilter, "Name", DataViewRowState.CurrentRows);
          cacheEntry.DataView.ListChanged +=
            delegate(object sender, ListChangedEventArgs e)
            {
              long currentSetVersion = this.getVersionCallback();

              cacheEntry.Sessions = null;
              if (e.ListChangedType == ListChangedType.ItemChanged)
                cacheEntry.LastSessionAlteredVersion = currentSetVersion;
              if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemDeleted || e.ListChangedType == ListChangedType.Reset)
                cacheEntry.SessionIDs = null;

              if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemDeleted || e.ListChangedType == ListChangedType.Reset || e.ListChangedType == ListChangedType.ItemMoved)
                cacheEntry.LastSetAlteredVersion = currentSetVersion;
            };
        }
        catch (Exception exception)
        {
          TypeTrace<Exception>.TraceException(exception);
        }

        this.sessionCache[sessionFilter] = cacheEntry;
      }

      return cacheEntry;
    }

    IEnumerable<object> GetColumnValues<T>(T obj, ColumnDefinition[] columnDefinitions)
    {
      // One value per definition, in order. For a null object no definition reads from it, and
      // each column instead gets the Coalesce result for its type.
      return columnDefinitions.Select(cd => ReferenceEquals(obj, null) ? ((object)null).Coalesce(cd.GetUserDataType()) : cd.GetUserValueFromObject(obj));
    }

    /// <summary>
    /// Sessions and SessionIDs are built on demand from DataView, and null means they must be
    /// rebuilt.
    /// </summary>
    class SessionCacheEntry
    {
      public DataView DataView;
      public long LastSetAlteredVersion;
      public long LastSessionAlteredVersion;
      public Session[] Sessions;
      public HashSet<Guid> SessionIDs;
    }
  }
}
