namespace DRANOTRA.Kernel.Common.Log
{
    // Named by using-aliases in ExchangeHelper (ea, lt); nothing uses them further.
    public class EventArgumentsForTrace : System.EventArgs { }
    public enum LogEventType { }
}
