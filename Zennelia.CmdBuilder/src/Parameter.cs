/*
 * Holds one value addressed by equipment type and name plus parameter type and name, with value
 * equality over all six fields.
 */
using System;

namespace Zennelia.CmdBuilder
{
  public class Parameter
  {
    public Int16 EType { get; set; }
    public Int16 EName { get; set; }
    public Int16 PType { get; set; }
    public Int16 PName { get; set; }
    public String Value { get; set; }
    public Int16 ProtocolPlace { get; set; }

    /// <summary>
    /// Equal only when all six fields match, ProtocolPlace included; Value compares by content, and
    /// two null values count as equal.
    /// </summary>
    public bool Equals(Parameter other) {
      if (other == null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      return other.EType == this.EType && other.EName == this.EName && other.PType == this.PType && other.PName == this.PName && Equals(other.Value, this.Value) && other.ProtocolPlace == this.ProtocolPlace;
    }

    public override bool Equals(Object obj)
    {
      if (obj == null)
        return false;
      
      if (ReferenceEquals(this, obj))
        return true;

      // Exact type check, so a subclass instance never equals a Parameter.
      if (obj.GetType() != typeof(Parameter))      
        return false;

      return Equals((Parameter) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Mixes the same fields as Equals, so equal parameters hash alike; a null Value adds 0.
        var hashCode = this.EType.GetHashCode();
        hashCode = (hashCode * 397) ^ this.EName.GetHashCode();
        hashCode = (hashCode * 397) ^ this.PType.GetHashCode();
        hashCode = (hashCode * 397) ^ this.PName.GetHashCode();
        hashCode = (hashCode * 397) ^ (this.Value != null ? this.Value.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ this.ProtocolPlace.GetHashCode();
        return hashCode;
      }
    }
  }
}
