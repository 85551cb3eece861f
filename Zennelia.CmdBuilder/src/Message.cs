/*
 * Builds the text form of a command from a Header and a flat Parameters list. ToString writes the
 * header, then parameters grouped by equipment pair and parameter pair, then Crc16 and ETX. Key
 * gives those pairs value equality for the grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennelia.CmdBuilder
{
  public class Message
  {
    public string Original { get; set; }
    public Header Header { get; set; }

    public ParameterList Parameters { get; set; }

    public Crc16 Crc { get; set; }
    public Byte[] Binary { get; set; }

    public Message()
    {
      // Starts with an empty list, so AddParameter works on a new message at once.
      Parameters = new ParameterList();
    }

    public override string ToString()
    {
      // Header must be set before this runs. Id and Adress share one part: Id 42 and Adress 3 give
      // "000004203". Date and time are separate parts.
      var messageParts = new List<string>
                         {
                           Token.Stx,
                           Header.Password,
                           Header.Id.ToString("0000000") + Header.Adress.ToString("00"),
                           Header.DateStamp.ToString("dd.MM.yyyy"),
                           Header.DateStamp.ToString("HH:mm:ss"),
                           Header.Cmd,
                           Header.Indication
                         };

      if (Parameters.Count != 0)
      {
        // Distinct keeps first-seen order, so equipment groups appear in the order their first
        // parameter was added.
        foreach (var eKey in Parameters.Select(x => new Key { Type = x.EType, Name = x.EName }).Distinct())
        {
          var key = eKey;
          messageParts.Add(Token.EquipmentSection);
          messageParts.Add(key.Type.ToString());
          messageParts.Add(key.Name.ToString());

          var eValues = Parameters.Where(x => x.EType == key.Type && x.EName == key.Name);

          // Within one equipment group, each distinct parameter pair gets a ">" marker, its type
          // and name, then all values with that pair in list order.
          foreach (var secKey in eValues.Select(x => new Key { Type = x.PType, Name = x.PName }).Distinct())
          {
            messageParts.Add(Token.ParameterSection);
            messageParts.Add(secKey.Type.ToString());
            messageParts.Add(secKey.Name.ToString());
            messageParts.AddRange(eValues.Where(x => x.PType == secKey.Type && x.PName == secKey.Name).Select(pair => pair.Value));
          }
        }
      }

      // The closing ">>" is written even with no parameters and is part of what Crc16.From
      // receives; ETX comes after.
      messageParts.Add(Token.EquipmentSection);
      messageParts.Add(Crc16.From(messageParts).ToString());
      messageParts.Add(Token.Etx);
      // One parameter (1,2,3,4,"v") yields STX,pw,id,date,time,cmd,ind,>>,1,2,>,3,4,v,>>,crc,ETX.
      return messageParts.Aggregate((x, y) => x + Token.Splitter + y);
    }

    /// <summary>
    /// ProtocolPlace stays 0 for parameters added here.
    /// </summary>
    public void AddParameter(short etype, short ename, short ptype, short pname, string value) {
      this.Parameters.Add(new Parameter{EType = etype, EName = ename, PType = ptype, PName = pname, Value = value});
    }
    
    /// <summary>
    /// Value equality on the two shorts; without it, Distinct would compare references and never
    /// merge groups.
    /// </summary>
    internal class Key : IEquatable<Key>
    {
      public short Type { get; set; }
      public short Name { get; set; }

      public bool Equals(Key other)
      {
        if (ReferenceEquals(null, other))
          return false;
        if (ReferenceEquals(this, other))
          return true;
        return other.Type == Type && other.Name == Name;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj))
          return false;
        if (ReferenceEquals(this, obj))
          return true;
        if (obj.GetType() != typeof (Key))
          return false;
        return Equals((Key) obj);
      }

      public override int GetHashCode()
      {
        unchecked {
          return (Type.GetHashCode() * 397) ^ Name.GetHashCode();
        }
      }

      public static bool operator ==(Key left, Key right)
      {
        return Equals(left, right);
      }

      public static bool operator !=(Key left, Key right)
      {
        return !Equals(left, right);
      }
    }
  }
}
