/*
 * Defines the license types that can be serialized and the rules each one applies when it is
 * validated and when a session instance is acquired against it. The abstract base reads its
 * version from an XML attribute and derives an issue date from it. On validation it rejects
 * duplicate IDs, product versions released too long after issue, and IDs marked revoked in an
 * embedded list or an online list. Subclasses add rules about mixing license types, expiry and
 * pre-release builds in Validate, and cap or audit acquisitions in OnAcquire. Overrides call their
 * base implementation, so checks accumulate down the hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// Root of the license hierarchy. XmlSerializer reads or writes a License-typed member only for
	/// derived types listed in XmlInclude, so a new concrete license type must be added here as
	/// well.
	/// </summary>
	[Serializable]
	[XmlInclude(typeof(ConcurrentEvaluationLicense))]
	[XmlInclude(typeof(AuditedConcurrentPurchasedLicense))]
	[XmlInclude(typeof(FlexibleConcurrentPurchasedLicense))]
	[XmlInclude(typeof(ConcurrentPurchasedLicense))]
	[XmlInclude(typeof(SitePurchasedLicense))]
	[XmlInclude(typeof(ConcurrentPreReleaseEvaluationLicense))]
	public abstract class License {
		[XmlAttribute]
		public string LicenseID { get; set; }
		[XmlAttribute]
		public string Licensee { get; set; }
		[XmlIgnore]
		public Version Version { get; set; }
		/// <summary>
		/// Serialized form of Version, which the XML serializer itself ignores. A missing attribute
		/// gives a null Version, and a malformed string throws from the Version constructor.
		/// </summary>
		[MessageSerializerIgnore]
		[XmlAttribute("Version")]
		public string VersionString {
			get { return Version.ToStringNull(); }
			set { Version = value == null ? null : new Version(value); }
		}

		public DateTime GetIssueDate() {
			if (Version.Revision == 0) {
				if (Version.Build == 0) return new DateTime(2009, 11, 17, 0, 0, 0, DateTimeKind.Local);
				var licenseVersion = new Version(Version.Major, Version.Minor + 1, Version.Build, Version.Revision);
				return GetReleaseDate(licenseVersion);
			}
			return GetRevisionDate(Version.Revision);
		}

		/// <summary>
		/// Decides whether another instance may be acquired, given instanceMap, the instances
		/// already held. The manager records the new instance only after this returns true. The
		/// base sets no limit.
		/// </summary>
		internal virtual bool OnAcquire(LicenseAcquisitionParameters acquisitionParameters, Dictionary<Guid, LicenseAcquisitionParameters> instanceMap) { return true; }

		/// <summary>
		/// Throws LicenseValidationException at the first failed check. The cheap duplicate check
		/// runs before the date check and the revocation lookup, which may use the network.
		/// OtherLicenses excludes this object, so any ID match comes from another envelope.
		/// </summary>
		internal virtual void Validate(LicenseValidationParameters validationParameters) {
			if (validationParameters.OtherLicenses.Any(l => l.LicenseID == LicenseID)) throw new LicenseValidationException("Duplicate license already entered. Please delete one license.");
			ValidateDate(validationParameters);
			ValidateRevocation(ignoreNetworkError: true);
		}

		/// <summary>
		/// A license covers product versions released up to LicenseVersionTimeSpan after its issue
		/// date. The comparison is strict, so a release dated exactly at the issue date plus the
		/// span is still accepted.
		/// </summary>
		void ValidateDate(LicenseValidationParameters validationParameters) {
			var releaseDate = GetReleaseDate(validationParameters.ProductVersion);
			var issueDate = GetIssueDate();
			var maximumReleaseDate = issueDate + ServerConstants.LicenseVersionTimeSpan;
			if (releaseDate > maximumReleaseDate) {
				var message = string.Format("License not valid with product version. License valid with versions dated {0:d} or before. Current version is dated {1:d}.", maximumReleaseDate, releaseDate);
				throw new LicenseValidationException(message);
			}
		}

		/// <summary>
		/// The embedded list is always checked first. A revocation in either list propagates. With
		/// ignoreNetworkError, a WebException from the online query is swallowed, so a machine that
		/// cannot reach the server is judged by the embedded list alone.
		/// </summary>
		void ValidateRevocation(bool ignoreNetworkError) {
			using (var stream = typeof(License).ExtractEmbeddedResourceToStream("LicenseRevocations.txt")) ValidateRevocationStream(stream);
			try {
				// Casting the hash code to uint sends it as a non-negative decimal number.
				var nameValueCollection = new NameValueCollection { { "LicenseID", LicenseID }, { "InstanceCode", ((uint)ServerExtensions.GetInstanceHashCode()).ToString() } };
				var webRequest = ServerExtensions.CreateWebRequest("http://license.vendor.example/LicenseRevocation.axd", nameValueCollection, 2000);
				using (var webResponse = webRequest.GetResponse())
				using (var stream = webResponse.GetResponseStream()) ValidateRevocationStream(stream);
			} catch (LicenseValidationException) {
				throw;
			} catch (WebException) {
				if (!ignoreNetworkError) throw;
			}
		}

		/// <summary>
		/// Each line holds a license ID and an integer status, separated by a tab. Lines for other
		/// IDs are skipped. Every matching line is checked, so one non-Valid entry revokes the
		/// license even if a Valid entry for the same ID also appears. Disposing the reader also
		/// closes the stream.
		/// </summary>
		void ValidateRevocationStream(Stream stream) {
			using (var streamReader = new StreamReader(stream))
				while (streamReader.Peek() != -1) {
					var line = streamReader.ReadLine();
					var splitLine = line.Split('\t');
					if (splitLine[0] == LicenseID) {
						var status = (LicenseRevocationStatus)int.Parse(splitLine[1]);
						if (status != LicenseRevocationStatus.Valid) {
							var message = string.Format("License revoked for reason '{0}'.", status);
							throw new LicenseValidationException(message);
						}
					}
				}
		}

		/// <summary>
		/// Known major and minor pairs map to fixed release dates, and Build and Revision are
		/// ignored for them. Any other version, including a newer minor of a known major, falls
		/// back to the date encoded in its Revision.
		/// </summary>
		public static DateTime GetReleaseDate(Version version) {
			switch (version.Major) {
				case 1:
					switch (version.Minor) {
						case 0: return new DateTime(2009, 2, 13, 0, 0, 0, DateTimeKind.Local);
						case 1: return new DateTime(2009, 4, 17, 0, 0, 0, DateTimeKind.Local);
						case 2: return new DateTime(2009, 6, 12, 0, 0, 0, DateTimeKind.Local);
						case 3: return new DateTime(2009, 8, 24, 0, 0, 0, DateTimeKind.Local);
						case 4: return new DateTime(2009, 10, 30, 0, 0, 0, DateTimeKind.Local);
						case 5: return new DateTime(2009, 12, 29, 0, 0, 0, DateTimeKind.Local);
						case 6: return new DateTime(2010, 3, 11, 0, 0, 0, DateTimeKind.Local);
						case 7: return new DateTime(2010, 5, 17, 0, 0, 0, DateTimeKind.Local);
						case 8: return new DateTime(2010, 7, 28, 0, 0, 0, DateTimeKind.Local);
						case 9: return new DateTime(2010, 10, 20, 0, 0, 0, DateTimeKind.Local);
						default: return GetRevisionDate(version.Revision);
					}
				case 2:
					switch (version.Minor) {
						case 0: return new DateTime(2011, 1, 18, 0, 0, 0, DateTimeKind.Local);
						case 1: return new DateTime(2011, 5, 4, 0, 0, 0, DateTimeKind.Local);
						case 2: return new DateTime(2011, 7, 1, 0, 0, 0, DateTimeKind.Local);
						case 3: return new DateTime(2011, 10, 13, 0, 0, 0, DateTimeKind.Local);
						case 4: return new DateTime(2012, 3, 22, 0, 0, 0, DateTimeKind.Local);
						case 5: return new DateTime(2012, 6, 26, 0, 0, 0, DateTimeKind.Local);
						default: return GetRevisionDate(version.Revision);
					}
				case 3:
					switch (version.Minor) {
						case 0: return new DateTime(2012, 11, 13, 0, 0, 0, DateTimeKind.Local);
						case 1: return new DateTime(2013, 3, 15, 0, 0, 0, DateTimeKind.Local);
						case 2: return new DateTime(2013, 4, 5, 0, 0, 0, DateTimeKind.Local);
						case 3: return new DateTime(2013, 5, 23, 0, 0, 0, DateTimeKind.Local);
						case 4: return new DateTime(2013, 7, 26, 0, 0, 0, DateTimeKind.Local);
						default: return GetRevisionDate(version.Revision);
					}
				case 4:
					switch (version.Minor) {
						case 0: return new DateTime(2013, 10, 21, 0, 0, 0, DateTimeKind.Local);
						case 1: return new DateTime(2014, 1, 17, 0, 0, 0, DateTimeKind.Local);
						case 2: return new DateTime(2014, 3, 5, 0, 0, 0, DateTimeKind.Local);
						default: return GetRevisionDate(version.Revision);
					}
				default: return GetRevisionDate(version.Revision);
			}
		}

		/// <summary>
		/// Revision counts whole days after VersionDateOrigin, so revision 10 is the origin plus
		/// ten days. Revision 0 means no encoded date and gives DateTime.MinValue; as a release
		/// date it passes ValidateDate.
		/// </summary>
		public static DateTime GetRevisionDate(int revision) { return revision == 0 ? DateTime.MinValue : ServerConstants.VersionDateOrigin.AddDays(revision); }

		/// <summary>
		/// Subclasses append their own fields to this text. Because it calls GetIssueDate, it needs
		/// Version to be set.
		/// </summary>
		public override string ToString() {
			var issueDate = GetIssueDate();
			return string.Format("{0}; {1}; Issued {2:d}", Licensee, LicenseID, issueDate);
		}
	}

	/// <summary>
	/// Keeps the base rules: no instance limit and no restriction on what other license types are
	/// loaded with it.
	/// </summary>
	[Serializable]
	[Message(0xF0)]
	public class SitePurchasedLicense : License {
		public override string ToString() { return base.ToString() + "; Unlimited sessions"; }
	}

	/// <summary>
	/// Adds the instance count and the audit call shared by the concurrent types. It does not
	/// enforce the count itself.
	/// </summary>
	[Serializable]
	public abstract class ConcurrentLicense : License {
		[XmlAttribute]
		public int InstanceCount { get; set; }

		/// <summary>
		/// Reports the license ID, the instance code and the count the map will hold after this
		/// acquisition (current count plus one), then discards the response. With
		/// ignoreNetworkError, network failures do not affect the acquisition.
		/// </summary>
		protected void AuditLicense(LicenseAcquisitionParameters acquisitionParameters, Dictionary<Guid, LicenseAcquisitionParameters> instanceMap, bool ignoreNetworkError) {
			var nameValueCollection = new NameValueCollection { { "LicenseID", LicenseID }, { "InstanceCode", ((uint)ServerExtensions.GetInstanceHashCode()).ToString() }, { "InstanceCount", (instanceMap.Count + 1).ToString() } };
			var webRequest = ServerExtensions.CreateWebRequest("http://license.vendor.example/LicenseAudit.axd", nameValueCollection, 2000);
			try {
				var webResponse = webRequest.GetResponse();
				webResponse.DisposeQuietly();
			} catch (WebException) { if (!ignoreNetworkError) throw; }
		}
	}

	[Serializable]
	public abstract class StrictConcurrentLicense : ConcurrentLicense {
		/// <summary>
		/// Grants an instance only while fewer than InstanceCount are held. With InstanceCount 5
		/// and 5 held it returns false, and the manager tries the next license. An InstanceCount of
		/// 0 allows none.
		/// </summary>
		internal override bool OnAcquire(LicenseAcquisitionParameters acquisitionParameters, Dictionary<Guid, LicenseAcquisitionParameters> instanceMap) {
			if (!base.OnAcquire(acquisitionParameters, instanceMap)) return false;
			return instanceMap.Count < InstanceCount;
		}

		public override string ToString() { return base.ToString() + "; " + InstanceCount + " concurrent sessions"; }
	}

	[Serializable]
	[Message(0xF4)]
	public class FlexibleConcurrentPurchasedLicense : ConcurrentLicense {
		/// <summary>
		/// Refuses to share the set with any license that is not also flexible.
		/// </summary>
		internal override void Validate(LicenseValidationParameters validationParameters) {
			base.Validate(validationParameters);
			if (validationParameters.OtherLicenses.Any(l => !(l is FlexibleConcurrentPurchasedLicense))) throw new LicenseValidationException("License type can only be used with other like license types.");
		}

		/// <summary>
		/// Never refuses an instance. Once the map holds InstanceCount or more, each further
		/// acquisition is audited and still granted. For example, with InstanceCount 3 and 3 held,
		/// it reports 4 and returns true.
		/// </summary>
		internal override bool OnAcquire(LicenseAcquisitionParameters acquisitionParameters, Dictionary<Guid, LicenseAcquisitionParameters> instanceMap) {
			if (instanceMap.Count >= InstanceCount) AuditLicense(acquisitionParameters, instanceMap, ignoreNetworkError: true);
			return base.OnAcquire(acquisitionParameters, instanceMap);
		}

		public override string ToString() { return base.ToString() + "; Flexible"; }
	}

	[Serializable]
	[Message(0xF1)]
	public class ConcurrentPurchasedLicense : StrictConcurrentLicense {
		/// <summary>
		/// The type test also matches subclasses, so audited purchased licenses may be mixed with
		/// plain ones.
		/// </summary>
		internal override void Validate(LicenseValidationParameters validationParameters) {
			base.Validate(validationParameters);
			if (validationParameters.OtherLicenses.Any(l => !(l is ConcurrentPurchasedLicense))) throw new LicenseValidationException("License type can only be used with other like license types.");
		}
	}

	[Serializable]
	[Message(0xF5)]
	public class AuditedConcurrentPurchasedLicense : ConcurrentPurchasedLicense {
		/// <summary>
		/// Audits only after the strict count has allowed the acquisition, so a refused request
		/// sends nothing.
		/// </summary>
		internal override bool OnAcquire(LicenseAcquisitionParameters acquisitionParameters, Dictionary<Guid, LicenseAcquisitionParameters> instanceMap) {
			var result = base.OnAcquire(acquisitionParameters, instanceMap);
			if (result) AuditLicense(acquisitionParameters, instanceMap, ignoreNetworkError: true);
			return result;
		}

		public override string ToString() { return base.ToString() + "; Audited"; }
	}

	[Serializable]
	[Message(0xF2)]
	public class ConcurrentEvaluationLicense : StrictConcurrentLicense {
		[XmlAttribute]
		public DateTime ExpirationDate { get; set; }

		internal override bool OnAcquire(LicenseAcquisitionParameters acquisitionParameters, Dictionary<Guid, LicenseAcquisitionParameters> instanceMap) {
			var result = base.OnAcquire(acquisitionParameters, instanceMap);
			if (result) AuditLicense(acquisitionParameters, instanceMap, ignoreNetworkError: true);
			return result;
		}

		/// <summary>
		/// Must be the only license loaded. Expiry is compared in UTC against ValidationTime, which
		/// prefers network time, so the local clock decides only when the network time is
		/// unavailable. A license expiring exactly at the validation time is still valid.
		/// </summary>
		internal override void Validate(LicenseValidationParameters validationParameters) {
			base.Validate(validationParameters);
			if (validationParameters.OtherLicenses.Any()) throw new LicenseValidationException("License type can only be used alone.");
			var expirationDate = ExpirationDate;
			if (expirationDate.ToUniversalTime() < validationParameters.ValidationTime.ToUniversalTime()) throw new LicenseValidationException("License expired.");
		}

		public override string ToString() { return base.ToString() + "; Expires " + ExpirationDate.ToShortDateString(); }
	}

	[Serializable]
	[Message(0xF3)]
	public class ConcurrentPreReleaseEvaluationLicense : ConcurrentEvaluationLicense {
		/// <summary>
		/// Runs all evaluation checks first, then rejects builds for which Constants.IsPreRelease
		/// is false.
		/// </summary>
		internal override void Validate(LicenseValidationParameters validationParameters) {
			base.Validate(validationParameters);
			if (!Constants.IsPreRelease) throw new LicenseValidationException("License type can only be used with pre-release versions.");
		}

		public override string ToString() { return base.ToString() + "; Pre-Release"; }
	}
}
