/*
 * Holds the loaded license envelopes, each wrapped in a LicenseRuntime that records its validation
 * result and the instances acquired against it. Loading or adding envelopes marks the set
 * unvalidated. Reading LicenseRuntimes, acquiring or releasing then re-validates lazily, once per
 * change. Acquisition walks the runtimes in load order and takes the first valid license whose
 * OnAcquire accepts, recording a new GUID in that license's map. Release removes a GUID from every
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
	public sealed class LicenseManager {
		List<LicenseRuntime> licenseRuntimes;
		Version productVersion;
		bool licensesValidated;

		public LicenseManager() : this(Constants.ProductVersion) {
		}

		public LicenseManager(Version productVersion) {
			licenseRuntimes = new List<LicenseRuntime>();
			this.productVersion = productVersion.AssertArgumentNonNull();
		}

		public IEnumerable<LicenseRuntime> LicenseRuntimes {
			get {
				EnsuredLicensesValidated();
				return licenseRuntimes;
			}
		}

		public void AddLicenseEnvelopes(IEnumerable<LicenseEnvelope> licenseEnvelopes) {
			licenseEnvelopes.AssertArgumentNonNull();
			foreach (var item in licenseEnvelopes) {
				licenseRuntimes.Add(new LicenseRuntime { LicenseEnvelope = item });
			}
			// Validation depends on the whole set (duplicates and type mixing), so adding any
			// envelope invalidates earlier results.
			licensesValidated = false;
		}

		public LicenseEnvelope[] GetLicenseEnvelopes() { return licenseRuntimes.Select(lr => lr.LicenseEnvelope).ToArray(); }

		LicenseValidationParameters GetLicenseValidationParameters(License excludeLicense) {
			// Exclusion is by reference, so a second envelope with the same LicenseID still
			// appears and triggers the duplicate check.
			var otherLicenses = licenseRuntimes.Select(lr => lr.LicenseEnvelope.Contents).Where(l => l != excludeLicense);
			return new LicenseValidationParameters(otherLicenses, productVersion);
		}

		void EnsuredLicensesValidated() {
			if (!licensesValidated) {
				ValidateLicenses();
				licensesValidated = true;
			}
		}

		void ValidateLicenses() {
			foreach (var licenseRuntime in licenseRuntimes) {
				// A failed signature sets the error message without running Validate. A null
				// message means the license is usable.
				if (licenseRuntime.LicenseEnvelope.VerifySignature(typeof(License).Assembly)) {
					var validationParameters = GetLicenseValidationParameters(licenseRuntime.LicenseEnvelope.Contents);
					try {
						licenseRuntime.LicenseEnvelope.Contents.Validate(validationParameters);
						licenseRuntime.ValidationErrorMessage = null;
					} catch (LicenseValidationException ex) {
						TypeTrace<Exception>.TraceException(ex);
						// An empty string replaces a null message so that a failed license is
						// never taken as valid, since null marks success.
						licenseRuntime.ValidationErrorMessage = ex.Message ?? string.Empty;
					}
				} else licenseRuntime.ValidationErrorMessage = "Signature invalid. License unsigned or altered.";
			}
		}

		string GetLicenseFilePath() {
			AppSettingsCache.LicenseFilePath.AssertArgumentNonNull();
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettingsCache.LicenseFilePath);
		}

		public DateTime GetDefaultPathLastWriteTime() {
			var filePath = GetLicenseFilePath();
			return File.GetLastWriteTimeUtc(filePath);
		}

		public void LoadLicensesFromDefaultPath() {
			var filePath = GetLicenseFilePath();
			// A missing file leaves the current licenses as they are instead of clearing them.
			if (File.Exists(filePath)) using (var stream = File.OpenRead(filePath)) LoadLicenses(stream);
		}

		public void SaveLicensesToDefaultPath() {
			var filePath = GetLicenseFilePath();
			ServerExtensions.SafeSave(filePath, s => SaveLicenses(s));
		}

		public void LoadLicenses(Stream stream) {
			stream.AssertArgumentNonNull();
			// Replaces the set instead of appending to it. Instance maps held by the previous
			// runtimes are dropped with them.
			licenseRuntimes.Clear();
			var serializer = new XmlSerializer(typeof(LicenseEnvelopeCollection));
			var licenseEnvelopes = (LicenseEnvelopeCollection)serializer.Deserialize(stream);
			foreach (var item in licenseEnvelopes) {
				licenseRuntimes.Add(new LicenseRuntime { LicenseEnvelope = item });
			}
			licensesValidated = false;
		}

		public void SaveLicenses(Stream stream) {
			stream.AssertArgumentNonNull();
			var licenseEnvelopes = new LicenseEnvelopeCollection();
			licenseRuntimes.ForEach(lr => licenseEnvelopes.Add(lr.LicenseEnvelope));
			var serializer = new XmlSerializer(typeof(LicenseEnvelopeCollection));
			serializer.Serialize(stream, licenseEnvelopes, ServerConstants.DefaultXmlNamespaces);
		}

		public Guid AcquireInstance(LicenseAcquisitionParameters acquisitionParameters) {
			EnsuredLicensesValidated();
			foreach (var licenseRuntime in licenseRuntimes) {
				// Licenses that failed validation are skipped. If no license accepts,
				// LicenseAcquisitionException is thrown.
				if (licenseRuntime.ValidationErrorMessage != null) continue;
				if (!licenseRuntime.LicenseEnvelope.Contents.OnAcquire(acquisitionParameters, licenseRuntime.InstanceMap)) continue;
				var instanceID = Guid.NewGuid();
				licenseRuntime.InstanceMap.Add(instanceID, acquisitionParameters);
				return instanceID;
			}
			throw new LicenseAcquisitionException();
		}

		public void ReleaseInstance(Guid licenseInstanceID) {
			licenseInstanceID.AssertArgumentNonNull();
			EnsuredLicensesValidated();
			// The owning runtime is not recorded, so the ID is removed from every map. An unknown
			// ID is ignored.
			foreach (var licenseRuntime in licenseRuntimes) licenseRuntime.InstanceMap.Remove(licenseInstanceID);
		}
	}
}
