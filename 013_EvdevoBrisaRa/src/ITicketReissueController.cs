/*
 * Contract deciding whether a ticket should be reissued right now.
 */
namespace Evdevo.BrisaRa
{
  public interface ITicketReissueController
  {
    bool ShouldReissueTicket();
  }
}
