using System;

namespace Zennelia.Bll
{
    /// <summary>
    /// Reply of the data server's /api/workstatus/connection/{id}: the site's link to the server.
    /// </summary>
    public class SimpleConnection
    {
        public bool IsConnected { get; set; }
        public string ConnectionString { get; set; }
        public DateTime LastPacketTime { get; set; }
    }
}
