/*
 * Marker strings for the message text: ASCII STX and ETX frame it, and commas separate parts.
 */
namespace Zennelia.CmdBuilder
{
  public static class Token
  {
    public static readonly string Stx = '\u0002'.ToString();

    public static readonly string Etx = '\u0003'.ToString();

    public const string EquipmentSection = ">>";

    public const string ParameterSection = ">";

    public const string Splitter = ",";
  }
}
