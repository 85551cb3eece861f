/*
 * Groups string data under one parameter type and name; both constructors create an empty Data
 * list, so it starts non-null.
 */
using System.Collections.Generic;

namespace Zennelia.CmdBuilder
{
  public class Ptype
  {
    public Ptype()
    {
      PType = 0;
      PName = 0;
      Data = new List<string>();
    }

    public Ptype(int pType, int pName)
    {
      PType = pType;
      PName = pName;
      Data = new List<string>();
    }

    public int PType { get; set; }
    public int PName { get; set; }

    public List<string> Data { get; set; }
  }
}
