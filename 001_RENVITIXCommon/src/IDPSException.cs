namespace RENVITIX.Common
{
    /// <summary>
    /// Lets callers read the SOLROTIA error category from an exception without depending on its concrete
    /// type.
    /// </summary>
    public interface IDPSException
    {
        ErrorTypeSOLROTIA ErrorType { get; }
    }
}
