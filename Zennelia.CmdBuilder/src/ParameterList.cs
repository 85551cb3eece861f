/*
 * A plain list of Parameter, grouped by Message.ToString when written.
 */
using System.Collections.Generic;

namespace Zennelia.CmdBuilder
{
  public class ParameterList : List<Parameter>
  {
    public ParameterList()
    {
    }
  }
}
