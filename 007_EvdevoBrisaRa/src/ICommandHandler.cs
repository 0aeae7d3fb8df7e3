/*
 * QueryCommandState reports CommandState flags for a command and argument, and ProcessCommand runs
 * it with the originating control.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface ICommandHandler
  {
    CommandState QueryCommandState(Command command, object commandArgument);
    void ProcessCommand(Command command, object commandArgument, Control sourceControl);
  }
}
