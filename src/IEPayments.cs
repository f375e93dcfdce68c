namespace E_Payments
{
    /// <summary>
    /// Marker interface with no members; it only groups the electronic payment connectors.
    /// </summary>
    public interface IEPayments
    {
    }
}
