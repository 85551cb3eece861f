using System;
using System.Collections.Generic;

namespace Zennelia.Server.Libr
{
    /// <summary>
    /// Collects the errors of one parse; AntlrParser reports each failure here.
    /// </summary>
    public class TmParser
    {
        public IList<string> Errors { get; } = new List<string>();

        public void SimpleReportError(Exception exc)
        {
            Errors.Add(exc.Message);
        }
    }
}
