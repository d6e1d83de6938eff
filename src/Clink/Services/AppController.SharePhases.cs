namespace Clink.Services;

partial class AppController
{
    /// <summary>The phase a <c>share</c> pass is in, in the order they happen.</summary>
    private enum SharePhase
    {
        /// <summary>
        /// The members follow the order a pass moves through them.
        /// </summary>
        Waiting,
        Copying,
        Uploading,
    }

    private enum StepKind
    {
        Uploaded,
        Refused,
        Failed,
        /// <summary>
        /// Stop ends the pass instead of naming an upload result.
        /// </summary>
        Stop,
    }
}
