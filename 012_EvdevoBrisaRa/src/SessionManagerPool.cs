namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Closed generic type, so the pool can be resolved by a single concrete type.
	/// </summary>
	public class SessionManagerPool : ServiceChannelPool<ISessionManagerChannel>
	{
	}
}
