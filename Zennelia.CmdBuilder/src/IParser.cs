/*
 * Contract for turning a message string into a Message, exposing collected error strings.
 */
using System.Collections.Generic;

namespace Zennelia.CmdBuilder
{
  public interface IParser
  {
    IList<string> Errors { get; }

    bool HasError { get; }

    Message ParseNew(string message);
  }
}
