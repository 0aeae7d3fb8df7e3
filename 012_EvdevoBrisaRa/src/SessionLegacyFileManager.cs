namespace Evdevo.BrisaRa
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    public class SessionLegacyFileManager
    {
        /// <summary>
        /// Runs lazily as an iterator, so the directory check and file listing happen only when the
        /// caller enumerates. Files for which TryXmlLoad returns null are skipped, so one
        /// unreadable file does not stop the rest.
        /// </summary>
        public static IEnumerable<LegacySession> GetLegacySessions(string sessionDirectoryPath)
        {
            // A missing directory gives an empty sequence instead of letting Directory.GetFiles
            // throw.
            if (!Directory.Exists(sessionDirectoryPath))
                yield break;

            foreach (string filePath in Directory.GetFiles(sessionDirectoryPath, ServerConstants.GuidFileFilter))
            {
                LegacySession session = ServerExtensions.TryXmlLoad<LegacySession>(filePath);

                if (session != null)
                    yield return session;
            }
        }

        /// <summary>
        /// XmlSerializer reads each scalar property from an attribute on the Session root element;
        /// the byte array is read from a base64 attribute.
        /// </summary>
        [XmlRoot("Session")]
        public class LegacySession
        {
            [XmlAttribute]
            public Guid SessionID { get; set; }
            [XmlAttribute]
            public SessionType SessionType { get; set; }
            [XmlAttribute]
            public string Name { get; set; }
            [XmlAttribute]
            public string Host { get; set; }
            [XmlAttribute]
            public bool IsPublic { get; set; }
            [XmlAttribute]
            public string Code { get; set; }
            [XmlAttribute]
            public byte[] EncryptionKey { get; set; }

            /// <summary>
            /// The events are repeated Event elements directly under Session, with no wrapping
            /// element around them.
            /// </summary>
            [XmlElement("Event")]
            public List<LegacySessionEvent> Events { get; set; }
        }

        /// <summary>
        /// XmlSerializer reads and writes enum values by member name, so renaming a member stops
        /// existing files from loading.
        /// </summary>
        public enum LegacySessionEventType
        {
            CreatedSession,
            SelectedSession,
            Connected,
            Disconnected,
            LicenseInvalidated,
            EndedSession,
            Transferred,
            AddedNote,
            QueuedReinstall,
            QueuedUninstall,
            InitiatedReinstall,
            InitiatedUninstall,
        }

        public class LegacySessionEvent
        {
            [XmlAttribute]
            public ProcessType ProcessType { get; set; }
            [XmlAttribute]
            public LegacySessionEventType EventType { get; set; }
            [XmlAttribute]
            public string Data { get; set; }
            [XmlAttribute]
            public DateTime Time { get; set; }
        }
    }
}
