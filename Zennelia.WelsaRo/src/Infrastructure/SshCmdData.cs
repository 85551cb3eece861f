namespace Zennelia.WelsaRo.Infrastructure
{
    /// <summary>
    /// One shell command for the controller; Name, when set, is shown as the current step.
    /// </summary>
    public class SshCmdData
    {
        public string Name { get; set; }

        public string Cmd { get; set; }
    }
}
