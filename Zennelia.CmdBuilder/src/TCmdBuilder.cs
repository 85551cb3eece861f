using System;
using System.Globalization;

namespace Zennelia.CmdBuilder
{
  /// <summary>
  /// Builds a request frame in the layout that Message.ToString writes and AntlrParser.ParseNew
  /// reads: stx,password,devId,date,time,cmd,indication, then the ready section text, then ">>,",
  /// the checksum, "," and etx. A request carries an empty indication.
  /// </summary>
  public static class TCmdBuilder
  {
    public static string CreateCmd(string stx, string etx, string password, string devId, string cmd, string param,
      bool withDate, bool withCrc, bool withCrLf)
    {
      var now = DateTime.Now;
      var date = withDate ? now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "00.00.0";
      var time = withDate ? now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "00:00:00";

      var frame = string.Join(Token.Splitter, stx, password, devId, date, time, cmd, "") + Token.Splitter;
      if (withCrLf)
      {
        frame += "\r\n";
      }
      frame += param + Token.EquipmentSection + Token.Splitter;
      if (withCrc)
      {
        // The checksum covers everything before it, start character included.
        frame += Crc16.From(frame) + Token.Splitter;
      }
      return frame + etx;
    }
  }
}
