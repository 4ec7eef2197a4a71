namespace DRANOTRA.Common.DataContracts
{
    /// <summary>
    /// Extension methods for the common data contracts. The front end names this class; the
    /// presence mappings it uses live in the front end's own Extensions.
    /// </summary>
    public static class Extensions
    {
    }
}
