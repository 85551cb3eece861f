namespace Zennelia.Bll
{
    /// <summary>
    /// Reply of the data server's /api/workstatus.
    /// </summary>
    public class WorkStatus
    {
        public bool IsRuning { get; set; }
    }
}
