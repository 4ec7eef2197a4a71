/*
 * Declares handler delegates for incoming instant messages, call termination and remote composing
 * state, and an enum of instant-message call states.
 */
namespace DRANOTRA.Kernel.Chat.Impl
{
    public delegate void IncomingInstantMessageHandler(object sender, IncomingInstantMessageEventArgs e);

    /// <summary>
    /// The numbering skips 4 and 6, so integer casts must use exactly these values.
    /// </summary>
    public enum InstantMessageState
    {
        Idle = 0,
        Incoming = 1,
        Establishing = 2,
        Established = 3,
        Transferring = 5,
        Terminating = 7,
        Terminated = 8
    }

    public delegate void InstantMessageCallTerminatedHandler(object sender, InstantMessageCallTerminatedEventArgs e);

    public delegate void RemoteComposingStateHandler(object sender, RemoteComposingStateEventArgs e);




}
