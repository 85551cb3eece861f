/*
 * Holds the header fields that Message.ToString writes first: password, id, date stamp, command,
 * indication and an address byte.
 */
using System;

namespace Zennelia.CmdBuilder
{
  public class Header
  {
    public string Password { get; set; }
    public int Id { get; set; }
    public DateTime DateStamp { get; set; }
    public string Cmd { get; set; }
    public string Indication { get; set; }
    public byte Adress { get; set; }

    /// <summary>
    /// Leaves Adress at 0, so Message.ToString writes "00" after the id.
    /// </summary>
    public Header(string password, int objectId, DateTime dateStamp, string cmd, string indication)
    {
      Password = password;
      Id = objectId;
      DateStamp = dateStamp;
      Cmd = cmd;
      Indication = indication;
    }

    public Header(string password, int objectId, byte adress, DateTime dateStamp, string cmd, string indication)
    {
      Password = password;
      Id = objectId;
      DateStamp = dateStamp;
      Cmd = cmd;
      Indication = indication;
      this.Adress = adress;
    }

    /// <summary>
    /// Protected, so only subclasses can create a header with all fields unset.
    /// </summary>
    protected Header()
    {

    }
  }
}
