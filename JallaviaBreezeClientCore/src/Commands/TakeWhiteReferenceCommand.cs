namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The TakeWhiteReference request line. Action is a name of the runtime's reference action; a
    /// missing one takes a white reference.
    /// </summary>
    public class TakeWhiteReferenceCommand
    {
        /// <summary>
        /// A new command with every value left out, for callers that send none.
        /// </summary>
        public static TakeWhiteReferenceCommand Default => new();

        public int CameraId { get; set; }
        public string? Action { get; set; }
        public string? ReferencePath { get; set; }
        public float MaxSignal { get; set; }
        public float? IntegrationTime { get; set; }

        /// <summary>
        /// Changes the shutter, or moves the selected sample mover to its target, for the
        /// reference.
        /// </summary>
        public bool AutoChangeState { get; set; }

        /// <summary>
        /// Sends progress events while the reference is taken.
        /// </summary>
        public bool Progress { get; set; }
    }
}
