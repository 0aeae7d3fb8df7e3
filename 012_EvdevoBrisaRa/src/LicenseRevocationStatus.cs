namespace Evdevo.BrisaRa {
	/// <summary>
	/// The state a revocation list gives a licence by number; anything but Valid revokes it.
	/// </summary>
	public enum LicenseRevocationStatus {
		Valid = 0,
	}
}
