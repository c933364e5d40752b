namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The TakeDarkReference request line. Action and Type are names of the runtime's reference
    /// action and reference type; missing ones take a dark reference.
    /// </summary>
    public class TakeDarkReferenceCommand
    {
        public int CameraId { get; set; }
        public string? Action { get; set; }
        public string? Type { get; set; }
        public string? ReferencePath { get; set; }
        public float MaxSignal { get; set; }
        public float? IntegrationTime { get; set; }

        /// <summary>
        /// Closes the shutter for the reference and opens it again afterwards.
        /// </summary>
        public bool AutoChangeState { get; set; }

        /// <summary>
        /// Sends progress events while the reference is taken.
        /// </summary>
        public bool Progress { get; set; }
    }
}
