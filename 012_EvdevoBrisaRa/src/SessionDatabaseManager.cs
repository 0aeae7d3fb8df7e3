/*
 * Stores sessions, their events, their connections and the connections' events in four related
 * tables, reached through one open database connection that each instance holds until disposed. A
 * static constructor builds the table definitions, which map each column to a getter and setter on
 * the object it is read into or written from; columns with no accessors carry parent IDs or blobs
 * that callers supply or receive as separate values. Multi-table loads first read the parent rows
 * and then stream child rows sorted in the same key order, attaching each child by walking the
 * parent list forward. Maintenance actions run their delete statements inside one transaction and
 * queue compaction statements to run after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Instances are meant to be disposed, which closes the connection opened in the constructor.
	/// </summary>
	public class SessionDatabaseManager : IDisposable
	{
		private DbConnection connection;
		/// <summary>
		/// Shared by both event tables: SessionEventTable drops ConnectionID and
		/// SessionConnectionEventTable drops Host, so their unmapped leading columns are SessionID
		/// alone, or SessionID then ConnectionID.
		/// </summary>
		public static ColumnDefinition[] AllSessionEventColumnDefinitions;
		public static TableDefinition SessionTable;
		public static TableDefinition SessionEventTable;
		public static TableDefinition SessionConnectionTable;
		public static TableDefinition SessionConnectionEventTable;

		static SessionDatabaseManager()
		{
			// Columns built without accessors are not read from or written to the object; inserts
			// take their values as extra arguments in declaration order, and selects return them
			// in Item2 by that same position, which is why index 0 means SessionID and index 1
			// means ConnectionID further down.
			SessionDatabaseManager.AllSessionEventColumnDefinitions = new ColumnDefinition[]
			{
				new ColumnDefinition<Guid>("SessionID"),
				new ColumnDefinition<Guid>("ConnectionID"),
				new ColumnDefinition<Guid, SessionEvent>("EventID", (SessionEvent se) => se.EventID, (SessionEvent se, Guid v) => se.EventID = v),
				new ColumnDefinition<string, SessionEvent>("Host", (SessionEvent se) => se.Host, (SessionEvent se, string v) => se.Host = v),
				new ColumnDefinition<SessionEventType, SessionEvent>("EventType", (SessionEvent se) => se.EventType, (SessionEvent se, SessionEventType v) => se.EventType = v),
				new ColumnDefinition<DateTime, SessionEvent>("Time", (SessionEvent se) => se.Time, (SessionEvent se, DateTime v) => se.Time = v),
				new ColumnDefinition<string, SessionEvent>("Data", (SessionEvent se) => se.Data, (SessionEvent se, string v) => se.Data = v)
			};
			// The eight CustomProperty columns write into slots 0 to 7 of CustomPropertyValues and
			// the Guest columns write into GuestInfo, so a Session being loaded needs both
			// allocated first. GuestAttributes is stored as a long through an int cast, version
			// values go through a short string form, and GuestScreenshotContent is unmapped so
			// session loads never pull the blob into the object.
			SessionDatabaseManager.SessionTable = new TableDefinition("Session", new ColumnDefinition[]
			{
				new ColumnDefinition<Guid, Session>("SessionID", (Session s) => s.SessionID, (Session s, Guid v) => s.SessionID = v),
				new ColumnDefinition<SessionType, Session>("SessionType", (Session s) => s.SessionType, (Session s, SessionType v) => s.SessionType = v),
				new ColumnDefinition<string, Session>("Name", (Session s) => s.Name, (Session s, string v) => s.Name = v),
				new ColumnDefinition<string, Session>("Host", (Session s) => s.Host, (Session s, string v) => s.Host = v),
				new ColumnDefinition<bool, Session>("IsPublic", (Session s) => s.IsPublic, (Session s, bool v) => s.IsPublic = v),
				new ColumnDefinition<string, Session>("Code", (Session s) => s.Code, (Session s, string v) => s.Code = v),
				new ColumnDefinition<byte[], Session>("LegacyEncryptionKey", (Session s) => s.LegacyEncryptionKey, (Session s, byte[] v) => s.LegacyEncryptionKey = v),
				new ColumnDefinition<string, Session>("CustomProperty1", (Session s) => s.CustomPropertyValues[0], (Session s, string v) => s.CustomPropertyValues[0] = v),
				new ColumnDefinition<string, Session>("CustomProperty2", (Session s) => s.CustomPropertyValues[1], (Session s, string v) => s.CustomPropertyValues[1] = v),
				new ColumnDefinition<string, Session>("CustomProperty3", (Session s) => s.CustomPropertyValues[2], (Session s, string v) => s.CustomPropertyValues[2] = v),
				new ColumnDefinition<string, Session>("CustomProperty4", (Session s) => s.CustomPropertyValues[3], (Session s, string v) => s.CustomPropertyValues[3] = v),
				new ColumnDefinition<string, Session>("CustomProperty5", (Session s) => s.CustomPropertyValues[4], (Session s, string v) => s.CustomPropertyValues[4] = v),
				new ColumnDefinition<string, Session>("CustomProperty6", (Session s) => s.CustomPropertyValues[5], (Session s, string v) => s.CustomPropertyValues[5] = v),
				new ColumnDefinition<string, Session>("CustomProperty7", (Session s) => s.CustomPropertyValues[6], (Session s, string v) => s.CustomPropertyValues[6] = v),
				new ColumnDefinition<string, Session>("CustomProperty8", (Session s) => s.CustomPropertyValues[7], (Session s, string v) => s.CustomPropertyValues[7] = v),
				new ColumnDefinition<string, Session>("GuestLoggedOnUserDomain", (Session s) => s.GuestInfo.LoggedOnUserDomain, (Session s, string v) => s.GuestInfo.LoggedOnUserDomain = v),
				new ColumnDefinition<string, Session>("GuestLoggedOnUserName", (Session s) => s.GuestInfo.LoggedOnUserName, (Session s, string v) => s.GuestInfo.LoggedOnUserName = v),
				new ColumnDefinition<DateTime, Session>("GuestLastActivityTime", (Session s) => s.GuestInfo.LastActivityTime, (Session s, DateTime v) => s.GuestInfo.LastActivityTime = v),
				new ColumnDefinition<string, Session>("GuestMachineName", (Session s) => s.GuestInfo.MachineName, (Session s, string v) => s.GuestInfo.MachineName = v),
				new ColumnDefinition<string, Session>("GuestMachineDomain", (Session s) => s.GuestInfo.MachineDomain, (Session s, string v) => s.GuestInfo.MachineDomain = v),
				new ColumnDefinition<string, Session>("GuestOperatingSystemName", (Session s) => s.GuestInfo.OperatingSystemName, (Session s, string v) => s.GuestInfo.OperatingSystemName = v),
				new ColumnDefinition<string, Session>("GuestOperatingSystemVersion", (Session s) => ServerExtensions.ToShortString(s.GuestInfo.OperatingSystemVersion), (Session s, string v) => s.GuestInfo.OperatingSystemVersion = ServerExtensions.ParseShortVersionString(v)),
				new ColumnDefinition<string, Session>("GuestProcessorName", (Session s) => s.GuestInfo.ProcessorName, (Session s, string v) => s.GuestInfo.ProcessorName = v),
				new ColumnDefinition<int, Session>("GuestProcessorVirtualCount", (Session s) => s.GuestInfo.ProcessorVirtualCount, (Session s, int v) => s.GuestInfo.ProcessorVirtualCount = v),
				new ColumnDefinition<long, Session>("GuestSystemMemoryTotalMegabytes", (Session s) => s.GuestInfo.SystemMemoryTotalMegabytes, (Session s, long v) => s.GuestInfo.SystemMemoryTotalMegabytes = v),
				new ColumnDefinition<long, Session>("GuestSystemMemoryAvailableMegabytes", (Session s) => s.GuestInfo.SystemMemoryAvailableMegabytes, (Session s, long v) => s.GuestInfo.SystemMemoryAvailableMegabytes = v),
				new ColumnDefinition<long, Session>("GuestAttributes", (Session s) => (int)s.GuestInfo.Attributes, (Session s, long v) => s.GuestInfo.Attributes = (GuestInfoAttributes)v),
				new ColumnDefinition<byte[], Session>("GuestWakeToken", (Session s) => s.GuestInfo.WakeToken, (Session s, byte[] v) => s.GuestInfo.WakeToken = v),
				new ColumnDefinition<byte[], Session>("GuestScreenshotContentHash", (Session s) => s.GuestInfo.ScreenshotContentHash, (Session s, byte[] v) => s.GuestInfo.ScreenshotContentHash = v),
				new ColumnDefinition<string, Session>("GuestScreenshotContentType", (Session s) => s.GuestInfo.ScreenshotContentType, (Session s, string v) => s.GuestInfo.ScreenshotContentType = v),
				new ColumnDefinition<DateTime, Session>("GuestInfoUpdateTime", (Session s) => s.GuestInfoUpdateTime, (Session s, DateTime v) => s.GuestInfoUpdateTime = v),
				new ColumnDefinition<byte[]>("GuestScreenshotContent")
			}, new string[]
			{
				"SessionID"
			}, new ForeignKeyDefinition[0]);
			// Keyed by SessionID plus EventID, with a foreign key to Session on SessionID.
			SessionDatabaseManager.SessionEventTable = new TableDefinition("SessionEvent", SessionDatabaseManager.AllSessionEventColumnDefinitions.Where((ColumnDefinition c) => c.ColumnName != "ConnectionID").ToArray<ColumnDefinition>(), new string[]
			{
				"SessionID",
				"EventID"
			}, new ForeignKeyDefinition[]
			{
				new ForeignKeyDefinition(new string[]
				{
					"SessionID"
				}, "Session")
			});
			// SessionID is unmapped here, so InsertSessionConnection supplies it and selects
			// return it as Item2[0].
			SessionDatabaseManager.SessionConnectionTable = new TableDefinition("SessionConnection", new ColumnDefinition[]
			{
				new ColumnDefinition<Guid>("SessionID"),
				new ColumnDefinition<Guid, SessionConnection>("ConnectionID", (SessionConnection sc) => sc.ConnectionID, (SessionConnection sc, Guid v) => sc.ConnectionID = v),
				new ColumnDefinition<ProcessType, SessionConnection>("ProcessType", (SessionConnection sc) => sc.ProcessType, (SessionConnection sc, ProcessType v) => sc.ProcessType = v),
				new ColumnDefinition<ClientType, SessionConnection>("ClientType", (SessionConnection sc) => sc.ClientType, (SessionConnection sc, ClientType v) => sc.ClientType = v),
				new ColumnDefinition<string, SessionConnection>("ClientVersion", (SessionConnection sc) => ServerExtensions.ToShortString(sc.ClientVersion), (SessionConnection sc, string v) => sc.ClientVersion = ServerExtensions.ParseShortVersionString(v)),
				new ColumnDefinition<long, SessionConnection>("Attributes", (SessionConnection sc) => sc.Attributes, (SessionConnection sc, long v) => sc.Attributes = v),
				new ColumnDefinition<IPAddress, SessionConnection>("NetworkAddress", (SessionConnection sc) => sc.NetworkAddress, (SessionConnection sc, IPAddress v) => sc.NetworkAddress = v),
				new ColumnDefinition<string, SessionConnection>("ParticipantName", (SessionConnection sc) => sc.ParticipantName, (SessionConnection sc, string v) => sc.ParticipantName = v)
			}, new string[]
			{
				"SessionID",
				"ConnectionID"
			}, new ForeignKeyDefinition[]
			{
				new ForeignKeyDefinition(new string[]
				{
					"SessionID"
				}, "Session")
			});
			// The foreign key spans both SessionID and ConnectionID and points to
			// SessionConnection, so each connection event belongs to one connection row.
			SessionDatabaseManager.SessionConnectionEventTable = new TableDefinition("SessionConnectionEvent", SessionDatabaseManager.AllSessionEventColumnDefinitions.Where((ColumnDefinition c) => c.ColumnName != "Host").ToArray<ColumnDefinition>(), new string[]
			{
				"SessionID",
				"ConnectionID",
				"EventID"
			}, new ForeignKeyDefinition[]
			{
				new ForeignKeyDefinition(new string[]
				{
					"SessionID",
					"ConnectionID"
				}, "SessionConnection")
			});
		}

		/// <summary>
		/// The connection is opened here and used by every method; it stays open for the life of
		/// the instance.
		/// </summary>
		public SessionDatabaseManager()
		{
			this.connection = DbExtensions.GetOpenConnection("SessionDatabase");
		}

		public void Dispose()
		{
			this.connection.Dispose();
		}

		/// <summary>
		/// Asks the schema manager for the operations needed to bring all four tables in line,
		/// performs them in the order returned, and returns true only when at least one of those
		/// operations creates a table.
		/// </summary>
		public bool EnsureCorrectSchema()
		{
			DbSchemaManager dbSchemaManager = new DbSchemaManager(this.connection);
			IEnumerable<DbOperation> schemaOperations = dbSchemaManager.GetSchemaOperations(new TableDefinition[]
			{
				SessionDatabaseManager.SessionTable,
				SessionDatabaseManager.SessionEventTable,
				SessionDatabaseManager.SessionConnectionTable,
				SessionDatabaseManager.SessionConnectionEventTable
			});
			foreach (DbOperation current in schemaOperations)
			{
				current.Perform(this.connection);
			}
			return schemaOperations.Any((DbOperation so) => so is DbTableCreate);
		}

		public void FixupData(DateTime time)
		{
			// For each connection with no ClientConnectionDisconnected event, this adds one,
			// stamped with the given time (@B).
			string commandText = string.Format("INSERT INTO SessionConnectionEvent\r\n\t\t\t\t(SessionID, ConnectionID, EventID, EventType, Time, Data)\r\n\t\t\t\tSELECT SessionID, ConnectionID, {0}, @A, @B, '' FROM SessionConnection\r\n\t\t\t\tWHERE NOT EXISTS (SELECT * FROM SessionConnectionEvent WHERE SessionID = SessionConnection.SessionID AND ConnectionID = SessionConnection.ConnectionID AND EventType = @A)", this.connection.GetGenerateGuidSql());
			// Values bind positionally, @A being the disconnect event type and @B the time; each
			// inserted row gets a database-generated EventID and empty Data, and because of the
			// NOT EXISTS guard a second run adds nothing for connections already closed.
			this.connection.ExecuteNonQuery(commandText, new object[]
			{
				SessionEventType.ClientConnectionDisconnected,
				time
			});
		}

		/// <summary>
		/// A session qualifies when neither event table holds a SessionEnded event for it and
		/// either table holds an event newer than the cutoff for its type; for example a Support
		/// session whose latest event is at 10:00 is returned with a Support cutoff of 09:00 but
		/// not with 11:00, and sessions of other types never match. Matching IDs are staged in a
		/// temporary table, reloaded through SelectSessions, and the table is then dropped.
		/// </summary>
		public IList<Session> SelectNotEndedSessions(DateTime supportSessionMinLastEventTimeUtc, DateTime meetingSessionMinLastEventTimeUtc, DateTime accessSessionMinLastEventTimeUtc)
		{
			// The values fill @A to @G in array order: the ended event type, then each session
			// type followed by its cutoff.
			string tempTableName = this.connection.ExecuteCreateSingleColumnTempTableFromSelect("Session", "SessionID", " WHERE\r\n\t\t\t\t\tNOT EXISTS (SELECT * FROM SessionEvent WHERE SessionID = Session.SessionID AND EventType = @A)\r\n\t\t\t\t\tAND\r\n\t\t\t\t\tNOT EXISTS (SELECT * FROM SessionConnectionEvent WHERE SessionID = Session.SessionID AND EventType = @A)\r\n\t\t\t\t\tAND\r\n\t\t\t\t\t(\r\n\t\t\t\t\t\tEXISTS (SELECT * FROM SessionEvent WHERE SessionID = Session.SessionID AND ((Session.SessionType = @B AND Time > @C) OR (Session.SessionType = @D AND Time > @E) OR (Session.SessionType = @F AND Time > @G)))\r\n\t\t\t\t\t\tOR\r\n\t\t\t\t\t\tEXISTS (SELECT * FROM SessionConnectionEvent WHERE SessionID = Session.SessionID AND ((Session.SessionType = @B AND Time > @C) OR (Session.SessionType = @D AND Time > @E) OR (Session.SessionType = @F AND Time > @G)))\r\n\t\t\t\t\t)\r\n\t\t\t\t", new object[]
			{
				SessionEventType.SessionEnded,
				SessionType.Support,
				supportSessionMinLastEventTimeUtc,
				SessionType.Meeting,
				meetingSessionMinLastEventTimeUtc,
				SessionType.Access,
				accessSessionMinLastEventTimeUtc
			});
			string whereSql = string.Format(" WHERE SessionID IN (SELECT SessionID FROM {0})", tempTableName);
			IList<Session> result = this.SelectSessions(whereSql, new object[0]);
			string commandText = string.Format("DROP TABLE {0}", tempTableName);
			this.connection.ExecuteNonQuery(commandText, new object[0]);
			return result;
		}

		/// <summary>
		/// Returns null when no Session row has that ID, since FirstOrDefault gets an empty list.
		/// </summary>
		public Session SelectSession(Guid sessionID)
		{
			return this.SelectSessions(" WHERE SessionID = @A", new object[]
			{
				sessionID
			}).FirstOrDefault<Session>();
		}

		/// <summary>
		/// The same whereSql filters the Session table and both event tables, so it may only use
		/// columns all three share, such as SessionID. Sessions are ordered by SessionID and events
		/// by SessionID then Time, which lets the ordered walk attach each event; all SessionEvent
		/// rows of a session are applied before its connection events, each table in time order.
		/// </summary>
		private IList<Session> SelectSessions(string whereSql, params object[] parameterValues)
		{
			List<Session> sessions = new List<Session>();
			string appendSql = whereSql + " ORDER BY SessionID";
			string appendSql2 = whereSql + " ORDER BY SessionID, Time";
			foreach (Tuple<Session, object[]> current in this.connection.ExecuteSelect<Session>(SessionDatabaseManager.SessionTable, delegate
			{
				// The arrays are allocated here because the CustomProperty and Guest setters write
				// into them as the row is read.
				return new Session
				{
					CustomPropertyValues = new string[8],
					GuestInfo = new SessionGuestInfo()
				};
			}, appendSql, parameterValues))
			{
				Session.PopulateSessionMemoryDefaults(current.Item1);
				sessions.Add(current.Item1);
			}
			// Index 0 picks SessionID from the unmapped values of either event table.
			this.SelectChildrenAddingToParent<Session, SessionEvent>(sessions, SessionDatabaseManager.SessionEventTable, (Session s) => s.SessionID, 0, new Proc<Session, SessionEvent>(Session.UpdateSessionWithEvent), () => new SessionEvent(), appendSql2, parameterValues);
			this.SelectChildrenAddingToParent<Session, SessionEvent>(sessions, SessionDatabaseManager.SessionConnectionEventTable, (Session s) => s.SessionID, 0, new Proc<Session, SessionEvent>(Session.UpdateSessionWithEvent), () => new SessionEvent(), appendSql2, parameterValues);
			foreach (Session current2 in sessions)
			{
				// An Access session whose name is empty, or equals the name computed from its
				// machine details, is flagged as having a machine-based name; other session types
				// never get this flag here.
				if (current2.SessionType == SessionType.Access && (string.IsNullOrEmpty(current2.Name) || current2.Name == Session.CalculateMachineBasedName(current2)))
				{
					current2.Attributes |= SessionAttributes.MachineBasedName;
				}
			}
			return sessions;
		}

		/// <summary>
		/// The IDs are placed into the IN clause as SQL text produced by the connection, and each
		/// row becomes a pair of SessionID and Name.
		/// </summary>
		public IEnumerable<Tuple<Guid, string>> SelectSessionNames(IEnumerable<Guid> sessionIDs)
		{
			string commandText = string.Format("SELECT SessionID, Name FROM Session WHERE SessionID IN ({0})", this.connection.GetGuidInClauseInnerSql(sessionIDs));
			return this.connection.ExecuteSelect<Tuple<Guid, string>>(commandText, (IDataRecord r) => Tuple.Create<Guid, string>(r.GetGuid(0), r.GetString(1)), new object[0]);
		}

		/// <summary>
		/// Returns only session-level events, not connection events, oldest first.
		/// </summary>
		public IEnumerable<SessionEvent> SelectSessionEvents(Guid sessionID)
		{
			return from t in this.connection.ExecuteSelect<SessionEvent>(SessionDatabaseManager.SessionEventTable, () => new SessionEvent(), " WHERE SessionID = @A ORDER BY Time", new object[]
			{
				sessionID
			})
			select t.Item1;
		}

		/// <summary>
		/// Item2[0] is the SessionID carried by the unmapped column; rows come back in no stated
		/// order because SelectEvents adds no ORDER BY.
		/// </summary>
		public IEnumerable<Tuple<Guid, SessionEvent>> SelectSessionEvents(DateTime minTimeUtc, DateTime maxTimeUtc)
		{
			return from t in this.SelectEvents(SessionDatabaseManager.SessionEventTable, minTimeUtc, maxTimeUtc)
			select Tuple.Create<Guid, SessionEvent>((Guid)t.Item2[0], t.Item1);
		}

		/// <summary>
		/// Picks every connection with at least one event inside the inclusive BETWEEN range, then
		/// attaches only the events inside that range. Both queries sort by SessionID then
		/// ConnectionID, so the forward walk over the bundles meets children in parent order.
		/// </summary>
		public IEnumerable<Tuple<Guid, SessionConnectionDetails>> SelectSessionsConnections(DateTime minTimeUtc, DateTime maxTimeUtc)
		{
			List<Tuple<Guid, SessionConnectionDetails>> bundles = new List<Tuple<Guid, SessionConnectionDetails>>();
			using (IEnumerator<Tuple<SessionConnection, object[]>> enumerator = this.connection.ExecuteSelect<SessionConnection>(SessionDatabaseManager.SessionConnectionTable, () => new SessionConnection(), " WHERE EXISTS (SELECT * FROM SessionConnectionEvent WHERE SessionID = SessionConnection.SessionID AND ConnectionID = SessionConnection.ConnectionID AND Time BETWEEN @A AND @B) ORDER BY SessionID, ConnectionID", new object[]
			{
				minTimeUtc,
				maxTimeUtc
			}).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Tuple<SessionConnection, object[]> current = enumerator.Current;
					bundles.Add(Tuple.Create<Guid, SessionConnectionDetails>((Guid)current.Item2[0], new SessionConnectionDetails
					{
						Connection = current.Item1,
						Events = new List<SessionEvent>()
					}));
				}
			}
			// The walk matches on ConnectionID, which is Item2[1] among the connection-event
			// table's unmapped SessionID and ConnectionID values.
			this.SelectChildrenAddingToParent<Tuple<Guid, SessionConnectionDetails>, SessionEvent>(bundles, SessionDatabaseManager.SessionConnectionEventTable, (Tuple<Guid, SessionConnectionDetails> sc) => sc.Item2.Connection.ConnectionID, 1, delegate(Tuple<Guid, SessionConnectionDetails> sc, SessionEvent sce)
			{
				sc.Item2.Events.Add(sce);
			}, () => new SessionEvent(), " WHERE Time BETWEEN @A AND @B ORDER BY SessionID, ConnectionID, Time", new object[]
			{
				minTimeUtc,
				maxTimeUtc
			});
			return bundles;
		}

		/// <summary>
		/// Both queries are limited to one session and sorted by ConnectionID, keeping the child
		/// rows aligned with the bundle list for the ordered walk.
		/// </summary>
		public IEnumerable<SessionConnectionDetails> SelectSessionConnections(Guid sessionID)
		{
			List<SessionConnectionDetails> bundles = new List<SessionConnectionDetails>();
			foreach (Tuple<SessionConnection, object[]> current in this.connection.ExecuteSelect<SessionConnection>(SessionDatabaseManager.SessionConnectionTable, () => new SessionConnection(), " WHERE SessionID = @A ORDER BY ConnectionID", new object[]
			{
				sessionID
			}))
			{
				bundles.Add(new SessionConnectionDetails
				{
					Connection = current.Item1,
					Events = new List<SessionEvent>()
				});
			}
			this.SelectChildrenAddingToParent<SessionConnectionDetails, SessionEvent>(bundles, SessionDatabaseManager.SessionConnectionEventTable, (SessionConnectionDetails sc) => sc.Connection.ConnectionID, 1, delegate(SessionConnectionDetails sc, SessionEvent sce)
			{
				sc.Events.Add(sce);
			}, () => new SessionEvent(), " WHERE SessionID = @A ORDER BY ConnectionID, Time", new object[]
			{
				sessionID
			});
			return bundles;
		}

		/// <summary>
		/// The screenshot blob lives in an unmapped column and is read only through this separate
		/// query.
		/// </summary>
		public byte[] SelectSessionGuestScreenshotContent(Guid sessionID)
		{
			return this.connection.ExecuteScalar<byte[]>("SELECT GuestScreenshotContent FROM Session WHERE SessionID = @A", new object[]
			{
				sessionID
			});
		}

		/// <summary>
		/// The extra value fills the unmapped GuestScreenshotContent column, so a new row starts
		/// with an empty byte array there.
		/// </summary>
		public void InsertSession(Session session)
		{
			this.connection.ExecuteInsert<Session>(SessionDatabaseManager.SessionTable, session, new object[]
			{
				new byte[0]
			});
		}

		/// <summary>
		/// No extra values are passed for the unmapped screenshot column; that column is written by
		/// UpdateSessionGuestScreenshotContent.
		/// </summary>
		public void UpdateSession(Session session)
		{
			this.connection.ExecuteUpdate<Session>(SessionDatabaseManager.SessionTable, session, new object[0]);
		}

		public void UpdateSessionGuestScreenshotContent(Guid sessionID, byte[] screenshotContent)
		{
			this.connection.ExecuteNonQuery("UPDATE Session SET GuestScreenshotContent = @A WHERE SessionID = @B", new object[]
			{
				screenshotContent,
				sessionID
			});
		}

		/// <summary>
		/// sessionID fills the unmapped SessionID column, which the table's foreign key ties to a
		/// Session row.
		/// </summary>
		public void InsertSessionEvent(Guid sessionID, SessionEvent sessionEvent)
		{
			this.connection.ExecuteInsert<SessionEvent>(SessionDatabaseManager.SessionEventTable, sessionEvent, new object[]
			{
				sessionID
			});
		}

		public void InsertSessionConnection(Guid sessionID, SessionConnection sessionConnection)
		{
			this.connection.ExecuteInsert<SessionConnection>(SessionDatabaseManager.SessionConnectionTable, sessionConnection, new object[]
			{
				sessionID
			});
		}

		/// <summary>
		/// The two IDs fill the unmapped SessionID and ConnectionID columns in declaration order
		/// and together must name a SessionConnection row under the table's foreign key.
		/// </summary>
		public void InsertSessionConnectionEvent(Guid sessionID, Guid connectionID, SessionEvent sessionEvent)
		{
			this.connection.ExecuteInsert<SessionEvent>(SessionDatabaseManager.SessionConnectionEventTable, sessionEvent, new object[]
			{
				sessionID,
				connectionID
			});
		}

		/// <summary>
		/// Removes a single session-level event; connection events are not touched.
		/// </summary>
		public void DeleteSessionEvent(Guid sessionID, Guid eventID)
		{
			this.connection.ExecuteNonQuery("DELETE FROM SessionEvent WHERE SessionID = @A AND EventID = @B", new object[]
			{
				sessionID,
				eventID
			});
		}

		/// <summary>
		/// On failure errorProc sees the exception first and then the same exception is rethrown
		/// with its stack intact; if errorProc itself throws, that exception propagates instead.
		/// </summary>
		public void PerformTransaction(Proc dataProc, Proc<Exception> errorProc = null)
		{
			try
			{
				this.connection.PerformTransaction(dataProc);
			}
			catch (Exception ex)
			{
				if (errorProc != null)
				{
					errorProc(ex);
				}
				throw;
			}
		}

		/// <summary>
		/// BETWEEN includes both ends, so an event stamped exactly at minTimeUtc or maxTimeUtc is
		/// returned.
		/// </summary>
		private IEnumerable<Tuple<SessionEvent, object[]>> SelectEvents(TableDefinition tableDefinition, DateTime minTimeUtc, DateTime maxTimeUtc)
		{
			return this.connection.ExecuteSelect<SessionEvent>(tableDefinition, () => new SessionEvent(), " WHERE Time BETWEEN @A AND @B", new object[]
			{
				minTimeUtc,
				maxTimeUtc
			});
		}

		/// <summary>
		/// Merges children into parents in a single pass: both sequences must be sorted by the same
		/// key, because the parent enumerator only moves forward until its ID equals the child's.
		/// With parents A, B, C and children A1, A2, C1, A gets A1 and A2, and C1 skips B to reach
		/// C. An empty parent sequence means the child query is never run.
		/// </summary>
		private void SelectChildrenAddingToParent<TParent, TChild>(IEnumerable<TParent> parents, TableDefinition childTableDefinition, Func<TParent, Guid> parentIDSelector, int childParentIDNonObjectIndex, Proc<TParent, TChild> addToParentProc, Func<TChild> childObjectCreator, string appendSql, params object[] parameterValues)
		{
			using (IEnumerator<TParent> enumerator = parents.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					foreach (Tuple<TChild, object[]> current in this.connection.ExecuteSelect<TChild>(childTableDefinition, childObjectCreator, appendSql, parameterValues))
					{
						Guid item = (Guid)current.Item2[childParentIDNonObjectIndex];
						// Once the enumerator passes the last parent, Current is null for these
						// reference-type parents, so a child with no matching parent ends the walk
						// and it and every later child are dropped.
						while (enumerator.Current != null && parentIDSelector(enumerator.Current) != item)
						{
							enumerator.MoveNext();
						}
						if (enumerator.Current == null)
						{
							break;
						}
						addToParentProc(enumerator.Current, current.Item1);
					}
				}
			}
		}

		private void SelectChildrenAddingToParent<TParent, TChild>(IDictionary<Guid, TParent> parents, TableDefinition childTableDefinition, Func<TParent, Guid> parentIDSelector, int childParentIDNonObjectIndex, Proc<TParent, TChild> addToParentProc, Func<TChild> childObjectCreator, string appendSql, params object[] parameterValues)
		{
			using (IEnumerator<KeyValuePair<Guid, TParent>> enumerator = parents.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					foreach (Tuple<TChild, object[]> current in this.connection.ExecuteSelect<TChild>(childTableDefinition, childObjectCreator, appendSql, parameterValues))
					{
						Guid key = (Guid)current.Item2[childParentIDNonObjectIndex];
						TParent arg = parents[key];
						addToParentProc(arg, current.Item1);
					}
				}
			}
		}

		/// <summary>
		/// Statements that delete data run inside one transaction so a failure rolls all of them
		/// back, while compaction statements are only queued and run after the transaction
		/// succeeds; if it throws, no compaction runs.
		/// </summary>
		public void ExecuteMaintenancePlanActions(IEnumerable<MaintenancePlanAction> actions)
		{
			List<string> transactionIncompatibleSqlStatements = new List<string>();
			this.PerformTransaction(delegate
			{
				using (IEnumerator<MaintenancePlanAction> enumerator = actions.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						MaintenancePlanAction action = enumerator.Current;
						// First throws if no known definition has this action's DefinitionID.
						MaintenancePlanActionDefinition maintenancePlanActionDefinition = MaintenancePlanActionDefinition.All.First((MaintenancePlanActionDefinition ad) => ad.DefinitionID == action.DefinitionID);
						// The DefinitionID splits on dots: the first part selects the statement
						// and an optional second part names the session type. For example,
						// "DeleteEndedSessions.Support" binds @A to SessionEnded, @B to Support
						// and @C to the days-ago cutoff.
						string[] array = maintenancePlanActionDefinition.DefinitionID.Split(new char[]
						{
							'.'
						});
						string commandText = null;
						List<object> list = new List<object>();
						if (array[0] == "DeleteEndedSessions")
						{
							// Deletes sessions of the given type whose latest SessionEnded event
							// is older than the cutoff; a session with no such event gives a NULL
							// MAX, the comparison is not true, and the session is kept.
							commandText = "DELETE FROM Session WHERE SessionType = @B AND (SELECT MAX(Time) FROM SessionEvent WHERE SessionEvent.SessionID = Session.SessionID AND EventType = @A) < @C";
							list.Add(SessionEventType.SessionEnded);
						}
						else
						{
							if (array[0] == "DeleteSessionActivity")
							{
								// Runs two statements: the first removes session events of that
								// type older than the cutoff, and the second removes connections
								// whose latest disconnect event is older than the cutoff, so a
								// connection without a disconnect event stays.
								commandText = "DELETE FROM SessionEvent\r\n\t\t\t\t\t\t\tWHERE\r\n\t\t\t\t\t\t\t\t(SELECT SessionType FROM Session WHERE Session.SessionID = SessionEvent.SessionID) = @B AND Time < @C;\r\n\t\t\t\t\t\tDELETE FROM SessionConnection\r\n\t\t\t\t\t\t\tWHERE\r\n\t\t\t\t\t\t\t\t(SELECT SessionType FROM Session WHERE Session.SessionID = SessionConnection.SessionID) = @B\r\n\t\t\t\t\t\t\t\tAND\r\n\t\t\t\t\t\t\t\t(SELECT MAX(Time) FROM SessionConnectionEvent WHERE SessionConnectionEvent.SessionID = SessionConnection.SessionID AND SessionConnectionEvent.ConnectionID = SessionConnection.ConnectionID AND EventType = @A) < @C";
								list.Add(SessionEventType.ClientConnectionDisconnected);
							}
							else
							{
								if (array[0] == "CompactDatabase")
								{
									// Only queued, since this statement runs after the transaction
									// rather than inside it.
									transactionIncompatibleSqlStatements.Add(this.connection.GetCompactDatabaseSql());
								}
							}
						}
						if (commandText != null)
						{
							// The session type must be added before the plan parameters so that it
							// binds to @B and the parameters start at @C.
							if (array.Length == 2)
							{
								list.Add(Extensions.TryParseEnum<SessionType>(array[1]));
							}
							// Each parameter value is looked up by its definition's ID and passed
							// through TransformParameter, keeping the order the definition lists
							// them.
							list.AddRange(from p in maintenancePlanActionDefinition.Parameters
							select this.TransformParameter(p, action.Parameters.TryGetValue(p.ParameterDefinitionID)));
							this.connection.ExecuteNonQuery(commandText, list.ToArray());
						}
					}
				}
			}, null);
			foreach (string current in transactionIncompatibleSqlStatements)
			{
				this.connection.ExecuteNonQuery(current, new object[0]);
			}
		}

		/// <summary>
		/// Only the days-ago parameter is supported: its value is converted to a whole number of
		/// days and subtracted from the current UTC time, so 30 gives the moment thirty days ago.
		/// Any other parameter definition throws ArgumentOutOfRangeException.
		/// </summary>
		private object TransformParameter(MaintenancePlanParameterDefinition parameterDefinition, object value)
		{
			if (parameterDefinition.ParameterDefinitionID == MaintenancePlanParameterDefinition.DaysAgoParameter.ParameterDefinitionID)
			{
				return DateTime.UtcNow - TimeSpan.FromDays((double)Convert.ToInt64(value));
			}
			throw new ArgumentOutOfRangeException();
		}
	}
}
